using Microsoft.AspNetCore.Identity;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Identity
{
    /// <summary>
    /// Decides whether an identity user is allowed to log into the web UI:
    /// the administrator role is needed, and users in the WebRTC tool role
    /// get a different denial message than users without a role.
    /// </summary>
    public static class UserAccessCheck
    {
        public const string DeniedMessage = "This account does not have a role assigned. Please contact your administrator.";
        public const string NotAuthorizedMessage = "This account is not authorized to log in. Please contact your administrator.";

        public static async Task<bool> HasAccessAsync(UserManager<IdentityUser> userManager, IdentityUser user)
        {
            return await userManager.IsInRoleAsync(user, "Administrator");
        }

        public static async Task<string> GetDeniedMessageAsync(UserManager<IdentityUser> userManager, IdentityUser user)
        {
            return await userManager.IsInRoleAsync(user, "WebRtcToolUser") ? NotAuthorizedMessage : DeniedMessage;
        }
    }
}
