/*
 * Carries out the account operations: password sign-in by user name, email or phone; code sign-in
 * that creates a missing account; changing email or phone; password reset; and sending codes. A
 * code is a six-digit string kept in the string cache under a key built from purpose and account,
 * and it lives ten minutes. A successful check removes the code, so each code works once and only
 * for its own purpose. Methods that act on the current user take its id from ICurrentUser and need
 * a signed-in caller.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Emailing;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Sms;
using Volo.Abp.Users;

namespace Volo.Abp.Account
{
    public class AccountAppService : IAccountAppService
    {
        private readonly IdentityUserManager _userManager;
        private readonly IDistributedCache<string> _cache;
        private readonly ICurrentUser _currentUser;
        private readonly ICurrentTenant _currentTenant;
        private readonly IGuidGenerator _guidGenerator;
        private readonly ISmsSender _smsSender;
        private readonly IEmailSender _emailSender;

        public AccountAppService(
            IdentityUserManager userManager,
            IDistributedCache<string> cache,
            ICurrentUser currentUser,
            ICurrentTenant currentTenant,
            IGuidGenerator guidGenerator,
            ISmsSender smsSender,
            IEmailSender emailSender)
        {
            _userManager = userManager;
            _cache = cache;
            _currentUser = currentUser;
            _currentTenant = currentTenant;
            _guidGenerator = guidGenerator;
            _smsSender = smsSender;
            _emailSender = emailSender;
        }

        public virtual async Task<IdentityUserDto> SmartSigninAsync(SmartSigninDto input)
        {
            // Looked up one way at a time, so the first account whose password checks ends the search.
            foreach (var findAsync in new Func<string, Task<IdentityUser>>[] { _userManager.FindByNameAsync, _userManager.FindByEmailAsync, FindByPhoneNumberAsync })
            {
                // A match by name whose password fails does not end the search, so the email and
                // phone lookups still run for the same text.
                var user = await findAsync(input.Account).ConfigureAwait(false);
                if (user != null && await _userManager.CheckPasswordAsync(user, input.Password).ConfigureAwait(false))
                {
                    return new IdentityUserDto { Id = user.Id };
                }
            }

            throw new UserFriendlyException("账号或密码错误");
        }

        public virtual async Task<IdentityUserDto> SigninOrRegisterByTokenAsync(SigninOrRegisterByEmailOrPhoneTokenDto input)
        {
            await CheckTokenAsync(input.Account, input.Purpose, input.Token).ConfigureAwait(false);

            // Text containing '@' counts as an email address and anything else as a phone number;
            // e.g. 13000000001 is looked up by phone.
            var isEmail = input.Account.Contains('@');
            var user = isEmail
                ? await _userManager.FindByEmailAsync(input.Account).ConfigureAwait(false)
                : await FindByPhoneNumberAsync(input.Account).ConfigureAwait(false);
            if (user == null)
            {
                // The account text becomes the user name, and the channel the code reached is
                // marked confirmed, since using the code shows control of it.
                user = new IdentityUser(_guidGenerator.Create(), input.Account, isEmail ? input.Account : null, _currentTenant.Id)
                {
                    EmailConfirmed = isEmail,
                    PhoneNumber = isEmail ? null : input.Account,
                    PhoneNumberConfirmed = !isEmail
                };
                (string.IsNullOrEmpty(input.Password)
                    ? await _userManager.CreateAsync(user).ConfigureAwait(false)
                    : await _userManager.CreateAsync(user, input.Password).ConfigureAwait(false)).CheckErrors();
                (await _userManager.AddDefaultRolesAsync(user).ConfigureAwait(false)).CheckErrors();
            }

            return new IdentityUserDto { Id = user.Id };
        }

        public virtual async Task<bool> VerifyCurrentUserTokenAsync(VerifyCurrentUserTokenDto input)
        {
            var user = await _userManager.GetByIdAsync(_currentUser.GetId()).ConfigureAwait(false);
            // Phone is tried before email, and each only if it is confirmed. The || stops at the
            // first success, so a matching phone code leaves any email code unused.
            return (user.PhoneNumberConfirmed && await UseTokenAsync(user.PhoneNumber, input.Purpose, input.Token).ConfigureAwait(false))
                || (user.EmailConfirmed && await UseTokenAsync(user.Email, input.Purpose, input.Token).ConfigureAwait(false));
        }

        public virtual async Task ResetEmailAsync(ResetEmailDto input)
        {
            // The code must have gone to the new address, which is why the address is stored as
            // confirmed.
            await CheckTokenAsync(input.Email, input.Purpose, input.Token).ConfigureAwait(false);
            var user = await _userManager.GetByIdAsync(_currentUser.GetId()).ConfigureAwait(false);
            user.Email = input.Email;
            user.EmailConfirmed = true;
            (await _userManager.UpdateAsync(user).ConfigureAwait(false)).CheckErrors();
        }

        public virtual async Task ResetPhoneNumberAsync(ResetPhoneNumberDto input)
        {
            await CheckTokenAsync(input.PhoneNumber, input.Purpose, input.Token).ConfigureAwait(false);
            var user = await _userManager.GetByIdAsync(_currentUser.GetId()).ConfigureAwait(false);
            user.PhoneNumber = input.PhoneNumber;
            user.PhoneNumberConfirmed = true;
            (await _userManager.UpdateAsync(user).ConfigureAwait(false)).CheckErrors();
        }

        public virtual async Task SendEmailOrPhoneTokenAsync(SendEmailOrPhoneTokenDto input)
        {
            // GetInt32(1000000) yields 0 to 999999, and D6 pads with zeros, so 4217 becomes 004217
            // and every code has six digits.
            var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            // Sending again for the same account and purpose overwrites the earlier code, so only
            // the latest one works.
            await _cache.SetAsync(GetTokenCacheKey(input.Account, input.Purpose), code, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10)
            }).ConfigureAwait(false);

            var text = $"您的验证码是 {code}，10 分钟内有效。";
            if (input.Account.Contains('@'))
            {
                await _emailSender.SendAsync(input.Account, "验证码", text).ConfigureAwait(false);
            }
            else
            {
                await _smsSender.SendAsync(input.Account, text).ConfigureAwait(false);
            }
        }

        public virtual async Task ResetPasswordAsync(ResetPasswordDto input)
        {
            var user = await _userManager.GetByIdAsync(_currentUser.GetId()).ConfigureAwait(false);
            // The reset token is made and used at once, so the old password is not needed.
            // Identity's password validators still run, and their failures surface through
            // CheckErrors.
            var token = await _userManager.GeneratePasswordResetTokenAsync(user).ConfigureAwait(false);
            (await _userManager.ResetPasswordAsync(user, token, input.Password).ConfigureAwait(false)).CheckErrors();
        }

        protected virtual Task<IdentityUser> FindByPhoneNumberAsync(string phoneNumber)
        {
            // Matches the stored number exactly, and if several users share it, the first one
            // found wins.
            return _userManager.Users.FirstOrDefaultAsync(x => x.PhoneNumber == phoneNumber);
        }

        /// <summary>
        /// Purpose comes before account, so SmsLogin and EmailOrPhoneRegister codes for the same
        /// address are kept apart.
        /// </summary>
        protected virtual string GetTokenCacheKey(string account, string purpose) => $"Account:Verify:Token:{purpose}:{account}";

        /// <summary>
        /// True when the code is the one issued for the account and purpose; a code is used once.
        /// </summary>
        protected virtual async Task<bool> UseTokenAsync(string account, string purpose, string token)
        {
            var cacheKey = GetTokenCacheKey(account, purpose);
            var code = await _cache.GetAsync(cacheKey).ConfigureAwait(false);
            // An absent entry fails even for an empty token, so no input matches a code that was
            // never sent.
            if (string.IsNullOrEmpty(code) || code != token)
            {
                return false;
            }

            // Removal happens only on a match, so a wrong guess leaves the code usable until it
            // expires.
            await _cache.RemoveAsync(cacheKey).ConfigureAwait(false);
            return true;
        }

        protected virtual async Task CheckTokenAsync(string account, string purpose, string token)
        {
            if (!await UseTokenAsync(account, purpose, token).ConfigureAwait(false))
            {
                throw new UserFriendlyException("验证码错误");
            }
        }
    }
}
