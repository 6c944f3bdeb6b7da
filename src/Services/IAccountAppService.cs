using System.Threading.Tasks;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Identity;

namespace Volo.Abp.Account
{
    public interface IAccountAppService
    {
        /// <summary>
        /// The user found by user name, email or phone number whose password checks; else throws.
        /// </summary>
        Task<IdentityUserDto> SmartSigninAsync(SmartSigninDto input);

        /// <summary>
        /// Checks the code issued for the account and purpose, then finds the user by email or phone number,
        /// or creates one with it confirmed.
        /// </summary>
        Task<IdentityUserDto> SigninOrRegisterByTokenAsync(SigninOrRegisterByEmailOrPhoneTokenDto input);

        /// <summary>
        /// True when the code was issued for the purpose to the current user's confirmed phone number or email.
        /// </summary>
        Task<bool> VerifyCurrentUserTokenAsync(VerifyCurrentUserTokenDto input);

        Task ResetEmailAsync(ResetEmailDto input);

        Task ResetPhoneNumberAsync(ResetPhoneNumberDto input);

        /// <summary>
        /// Keeps a 6-digit code for the account and purpose 10 minutes and sends it by email or SMS.
        /// </summary>
        Task SendEmailOrPhoneTokenAsync(SendEmailOrPhoneTokenDto input);

        /// <summary>
        /// Sets the current user's password.
        /// </summary>
        Task ResetPasswordAsync(ResetPasswordDto input);
    }
}
