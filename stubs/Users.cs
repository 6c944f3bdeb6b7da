// Stand-in for ABP's Volo.Abp.Users, Volo.Abp.MultiTenancy, Volo.Abp.Guids and Volo.Abp.Security.Claims
// (not served here): the current user read from the request's principal, one tenant, new ids.
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }

        Guid? Id { get; }

        string UserName { get; }

        string Name { get; }

        Guid GetId();
    }

    public class CurrentUser : ICurrentUser
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentUser(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        private string FindClaimValue(string claimType) => _httpContextAccessor.HttpContext?.User.FindFirstValue(claimType);

        public bool IsAuthenticated => Id.HasValue;

        public Guid? Id => Guid.TryParse(FindClaimValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

        public string UserName => FindClaimValue(ClaimTypes.Name);

        public string Name => FindClaimValue(ClaimTypes.GivenName);

        public Guid GetId() => Id ?? throw new AbpException("The current user is not signed in.");
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    /// <summary>
    /// The site has one tenant, so the id is always null.
    /// </summary>
    public class CurrentTenant : ICurrentTenant
    {
        public Guid? Id => null;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string Email = ClaimTypes.Email;
    }
}
