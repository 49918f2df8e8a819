using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace BravoTo.WebHost.Areas.Identity.Data
{
    /// <summary>
    /// Prepares the Identity database: creates its schema, seeds the roles, and creates the
    /// administrator on the first run.
    /// </summary>
    public class ApplicationDbContextInitialiser
    {
        public const string AdminUserName = "admin";
        public const string AdministratorRole = "Administrator";
        public const string WebRtcToolUserRole = "WebRtcToolUser";

        private readonly ApplicationDbContext _context;
        private readonly UserManager<IdentityUser> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly ILogger _logger;

        public ApplicationDbContextInitialiser(ApplicationDbContext context, UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager, ILogger logger)
        {
            _context = context;
            _userManager = userManager;
            _roleManager = roleManager;
            _logger = logger;
        }

        /// <summary>
        /// The project has no migrations; the schema is created from the model when the database is new.
        /// </summary>
        public async Task Initialise()
        {
            try
            {
                await _context.Database.EnsureCreatedAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occurred while initialising the identity database.");
                throw;
            }
        }

        public async Task SeedAsync()
        {
            foreach (string role in new[] { AdministratorRole, WebRtcToolUserRole })
            {
                if (!await _roleManager.RoleExistsAsync(role))
                {
                    await _roleManager.CreateAsync(new IdentityRole(role));
                }
            }
        }

        /// <summary>
        /// The first run is pending while no user holds the Administrator role.
        /// </summary>
        public async Task<bool> IsFirstRunRequiredAsync()
        {
            var admins = await _userManager.GetUsersInRoleAsync(AdministratorRole);
            return admins.Count == 0;
        }

        /// <summary>
        /// Creates the user "admin" with the given password (or sets the password of an existing
        /// "admin") and puts it in the Administrator role.
        /// </summary>
        public async Task<IdentityResult> CreateAdminUserAsync(string password)
        {
            var user = await _userManager.FindByNameAsync(AdminUserName);
            IdentityResult result;
            if (user == null)
            {
                user = new IdentityUser { UserName = AdminUserName };
                result = await _userManager.CreateAsync(user, password);
            }
            else
            {
                await _userManager.RemovePasswordAsync(user);
                result = await _userManager.AddPasswordAsync(user, password);
            }

            if (!result.Succeeded)
                return result;

            if (!await _userManager.IsInRoleAsync(user, AdministratorRole))
                result = await _userManager.AddToRoleAsync(user, AdministratorRole);

            _logger.Information("Administrator {UserName} created in the initial setup.", AdminUserName);
            return result;
        }
    }
}
