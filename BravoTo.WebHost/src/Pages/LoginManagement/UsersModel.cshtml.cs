/*
 * Razor page model that lists every stored identity user and lets a signed-in user delete an
 * account. OnGetAsync reads all users through the database context. For each user it asks
 * UserManager for role membership and queries the external logins. It then flattens the results
 * into UserData rows and records the current user's id. OnPostDeleteAsync looks up the target,
 * signs the caller out first when deleting their own account, and then deletes it. Database reads
 * catch any exception, log it as a warning and return an empty or null result instead.
 */
using BravoTo.WebHost.Areas.Identity.Data;
using BravoTo.WebHost.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BravoTo.WebHost.Pages.LoginManagement
{
    /// <summary>
    /// Both the listing and the delete handler require an authenticated user.
    /// </summary>
    [Authorize]
    public class UsersModel : PageModel
    {
        private readonly UserManager<IdentityUser> _userManager;
        private readonly SignInManager<IdentityUser> _signInManager;
        private readonly ApplicationDbContext _dbContext;
        private readonly ILogger<UsersModel> _logger;

        /// <summary>
        /// The last crumb has no Path, unlike the parent entry that links back to the management
        /// area.
        /// </summary>
        public BreadCrumbInfo[] BreadCrumbInfos = new[]
        {
            new BreadCrumbInfo()
            {
                DisplayName = "Login Management",
                Path = "/LoginManagement"
            },
            new BreadCrumbInfo()
            {
                DisplayName = "Users",
            }
        };

        /// <summary>
        /// Starts empty, so the view can enumerate it even when only OnPostDeleteAsync ran and
        /// returned Page() after a failed delete.
        /// </summary>
        public IEnumerable<UserData> Users { get; set; } = Enumerable.Empty<UserData>();

        public UsersModel(UserManager<IdentityUser> userManager, SignInManager<IdentityUser> signInManager,
            ApplicationDbContext dbContext, ILogger<UsersModel> logger)
        {
            _userManager = userManager;
            _signInManager = signInManager;
            _dbContext = dbContext;
            _logger = logger;
        }

        /// <summary>
        /// Set only by OnGetAsync, and null when no user record matches the current principal.
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// TempData keeps the message across the redirect in OnPostDeleteAsync, so the following
        /// GET can show it.
        /// </summary>
        [TempData]
        public string? StatusMessage { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            var userDatas = new List<UserData>();
            var users = await GetAllUsers();
            foreach (var user in users)
            {
                // Each user costs two role lookups plus one login query, so ten users mean thirty
                // round trips.
                bool isAdmin = await _userManager.IsInRoleAsync(user, "Administrator");
                bool isWebRtcToolUser = await _userManager.IsInRoleAsync(user, "WebRtcToolUser");
                UserData userData = new()
                {
                    UserId = user.Id,
                    UserName = user.UserName,
                    Email = user.Email ?? string.Empty,
                    Role = isAdmin ? Role.Administrator
                         : isWebRtcToolUser ? Role.WebRtcToolUser
                         : Role.StandardUser,
                    HasWebRtcToolAccess = isWebRtcToolUser,
                    ExternalLogins = await GetExternalLogins(user.Id),
                    LockoutEnd = user.LockoutEnd,
                    AccessFailedCount = user.AccessFailedCount
                };
                userDatas.Add(userData);
            }
            Users = userDatas;

            var currentUser = await _userManager.GetUserAsync(User);
            UserId = currentUser is null ? null : currentUser.Id;

            return Page();
        }

        public async Task<IActionResult> OnPostDeleteAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                // An empty or null id gives a bare 404, while an unknown or unreadable id gives a
                // 404 with a message.
                return NotFound();
            }

            var user = await GetUser(userId);
            if (user == null)
            {
                return NotFound($"Unable to load user with ID '{userId}'.");
            }

            var currentUser = await _userManager.GetUserAsync(User);
            bool isCurrentUser = currentUser != null && currentUser.Id == userId;

            // Sign-out runs before DeleteAsync. If the deletion then fails, the caller is already
            // signed out when the error page renders.
            if (isCurrentUser)
            {
                // Will sign out immediately so that after returning to the login page the user is not logged in anymore.
                await _signInManager.SignOutAsync();
            }

            // Read before deletion so the status message can still name the removed user.
            var userName = user.UserName;
            var result = await _userManager.DeleteAsync(user);
            if (!result.Succeeded)
            {
                foreach (var error in result.Errors)
                {
                    // An empty key makes these model-level errors. Page() renders them without
                    // reloading Users, so the list is empty.
                    ModelState.AddModelError(string.Empty, error.Description);
                }
                return Page();
            }
            // Redirect to login page after self-deletion
            if (isCurrentUser)
            {
                // LocalRedirect accepts only local URLs, and "/" sends the now signed-out user to
                // the site root.
                return LocalRedirect("/");
            }

            StatusMessage = $"User {userName} successfully deleted.";
            // Redirects back to this page, which reruns OnGetAsync and shows StatusMessage.
            return RedirectToPage();
        }

        private async Task<IEnumerable<IdentityUser>> GetAllUsers()
        {
            try
            {
                // Any failure, including a database outage, yields an empty list, so the page
                // shows no users rather than an error.
                return await _dbContext.Users.ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning("Unable to get all users from database. {0}", e.Message);
            }
            return Enumerable.Empty<IdentityUser>();
        }

        private async Task<IdentityUser?> GetUser(string userId)
        {
            try
            {
                // Returns null both when no row matches and when the query throws, and
                // OnPostDeleteAsync maps both cases to NotFound.
                return await _dbContext.Users.Where(u => u.Id == userId).FirstOrDefaultAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning("Unable to get user with id {0}. {1}", userId, e.Message);
            }
            return null;
        }

        private async Task<IEnumerable<string>> GetExternalLogins(string userId)
        {
            try
            {
                var externalLogins = await _dbContext.UserLogins.Where(u => u.UserId == userId).ToListAsync();
                // Only provider names are kept, one entry per stored login row.
                return externalLogins.Select(l => l.LoginProvider);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Error on reading user logins of user {0}. {1}", userId, e.Message);
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// One flattened row per user that the page renders.
        /// </summary>
        public class UserData
        {
            public string UserId { get; set; } = string.Empty; // IdentityUser Id
            public string UserName { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public IEnumerable<string> ExternalLogins { get; set; } = Enumerable.Empty<string>();
            public Role Role { get; set; }
            public bool HasWebRtcToolAccess { get; set; }
            public DateTimeOffset? LockoutEnd { get; set; }
            public int AccessFailedCount { get; set; }
        }
    }
}
