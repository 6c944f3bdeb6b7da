/*
 * Offers two endpoints under api/account: one hands a verification-code request to the account
 * service, the other sets a new password for the signed-in user. The password change depends on a
 * cache entry keyed by the user's id that must already exist. Without that entry the caller is
 * sent to the credential page for type 3.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Dtos;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Caching;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Controllers;

[Route("api/account")]
public class AccountController : AbpController
{
    private readonly IAccountAppService _accountAppService;
    private readonly IDistributedCache<string> _cache;
    private readonly ICurrentUser _currentUser;

    public AccountController(IAccountAppService accountAppService, IDistributedCache<string> cache, ICurrentUser currentUser)
    {
        _accountAppService = accountAppService;
        _cache = cache;
        _currentUser = currentUser;
    }

    // 发送验证码
    [HttpPost("send-code")]
    public async Task<IActionResult> SendCode(SendEmailOrPhoneTokenDto input)
    {
        await _accountAppService.SendEmailOrPhoneTokenAsync(input).ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Acts only inside the window VerifyCredential opens for type 3.
    /// </summary>
    [Authorize]
    [HttpPost("set-password")]
    public async Task<IActionResult> SetPassword(string newPassword, string confirmPassword)
    {
        // Any non-blank value opens the window, and nothing here removes the entry, so repeat
        // calls pass until it expires.
        var cacheKey = $"IxvoLio.Id4:Verify:Credential:SetPassword:{_currentUser.GetId()}";
        if (string.IsNullOrWhiteSpace(await _cache.GetAsync(cacheKey).ConfigureAwait(false)))
        {
            return Redirect("~/Manage/Credential?type=3");
        }

        if (newPassword != confirmPassword)
        {
            throw new UserFriendlyException("两次输入的密码不一致");
        }

        // ResetPasswordAsync asks for no old password, but the confirmed new password still goes
        // through Identity's password validators.
        await _accountAppService.ResetPasswordAsync(new ResetPasswordDto { Password = newPassword }).ConfigureAwait(false);
        return Redirect("~/Manage/Password");
    }
}
