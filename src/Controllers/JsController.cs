/*
 * Serves GET js/account as a script that declares a global loginUser variable. The variable holds
 * the current user's authentication flag, user name and name as JSON. The values are read from
 * ICurrentUser at request time and serialized on one line.
 */
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Json;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Controllers;

[Area("Js")]
[Route("js")]
public class JsController : AbpController
{
    private readonly ICurrentUser _currentUser;
    private readonly IJsonSerializer _jsonSerializer;

    public JsController(ICurrentUser currentUser, IJsonSerializer jsonSerializer)
    {
        _currentUser = currentUser;
        _jsonSerializer = jsonSerializer;
    }

    // 输出用户信息
    [HttpGet("account")]
    public IActionResult Account()
    {
        // Only these three fields are exposed. The anonymous object's property names become the
        // JSON keys, subject to the serializer's naming settings.
        var script = $"var loginUser={_jsonSerializer.Serialize(new {
            IsAuthenticated=_currentUser.IsAuthenticated,
            UserName=_currentUser.UserName,
            Name=_currentUser.Name,
        },indented:false)};";
        return Content(script, "application/x-javascript");
    }
}
