// Stand-in for the maker's package ZALVATIA.Auth (not served): only the members ZALVATIA.Data.Core calls.
using Microsoft.AspNetCore.Http;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthIdentity
    {
        bool IsAuthenticated { get; }
        AuthUser User { get; }
    }
}

namespace ZALVATIA.Auth.Shared.Models
{
    public class AuthUser
    {
        public string Username { get; set; }
    }

    /// <summary>
    /// A new identity is not authenticated.
    /// </summary>
    public class AuthIdentity : IAuthIdentity
    {
        public bool IsAuthenticated { get; set; }
        public AuthUser User { get; set; } = new AuthUser();
    }
}

namespace ZALVATIA.Auth.Extensions
{
    public static class HttpContextAccessorExtensions
    {
        /// <summary>
        /// The current HttpContext's user: authenticated, with the identity's name as Username, when
        /// that identity is authenticated; otherwise, or with no HttpContext, not authenticated.
        /// </summary>
        public static IAuthIdentity GetZALVATIAIdentity(this IHttpContextAccessor httpContextAccessor)
        {
            var identity = httpContextAccessor?.HttpContext?.User?.Identity;
            if (identity == null || !identity.IsAuthenticated)
                return new AuthIdentity();
            return new AuthIdentity { IsAuthenticated = true, User = new AuthUser { Username = identity.Name } };
        }
    }
}
