/*
 * Plain data shapes passed between the pages, the controller and AccountAppService. None of them
 * validates, so null or blank values reach the service unchanged.
 */
namespace Volo.Abp.Account.Dtos
{
    public class SmartSigninDto
    {
        public string Account { get; set; }

        public string Password { get; set; }
    }

    public class SigninOrRegisterByEmailOrPhoneTokenDto
    {
        public string Account { get; set; }

        /// <summary>
        /// Must equal the purpose the code was sent with, because codes are stored per purpose.
        /// </summary>
        public string Purpose { get; set; }

        public string Token { get; set; }

        /// <summary>
        /// When left empty, the new account is created without a password; it is not used for an
        /// existing account.
        /// </summary>
        public string Password { get; set; }
    }

    public class VerifyCurrentUserTokenDto
    {
        public string Purpose { get; set; }

        public string Token { get; set; }
    }

    public class ResetEmailDto
    {
        public string Email { get; set; }

        public string Token { get; set; }

        public string Purpose { get; set; }
    }

    public class ResetPhoneNumberDto
    {
        public string PhoneNumber { get; set; }

        public string Token { get; set; }

        public string Purpose { get; set; }
    }

    public class SendEmailOrPhoneTokenDto
    {
        public string Account { get; set; }

        public string Purpose { get; set; }
    }

    public class ResetPasswordDto
    {
        public string Password { get; set; }
    }
}
