/*
 * Serves an anonymous page that creates the admin account with a chosen password while first-run
 * setup is still pending. Both GET and POST redirect to the site root once the setup service no
 * longer reports setup as required. POST does nothing when the server configuration blocks
 * password login for this request. Otherwise it validates the input and asks the database
 * initialiser to create the admin user, clearing the setup flag only if that succeeds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Areas.Identity.Data;
using Microsoft.AspNetCore.Identity;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Identity;

namespace BravoTo.WebHost.Areas.Identity.Pages.Account
{
    [AllowAnonymous]
    public class InitialSetupModel : PageModel
    {
        private readonly FirstRunSetupService _firstRunSetup;
        private readonly ApplicationDbContextInitialiser _dbInitialiser;
        private readonly ICollaborationServerConfiguration _srvConfig;

        public InitialSetupModel(FirstRunSetupService firstRunSetup,
                ApplicationDbContextInitialiser dbInitialiser,
                ICollaborationServerConfiguration srvConfig)
        {
            _firstRunSetup = firstRunSetup;
            _dbInitialiser = dbInitialiser;
            _srvConfig = srvConfig;
        }

        /// <summary>
        /// Set on each request from the server configuration so the view can show the blocked
        /// state; a blocked POST returns the page without creating any user.
        /// </summary>
        public bool IsBlockedFromPublicUrl { get; private set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public IActionResult OnGet()
        {
            if (!_firstRunSetup.IsSetupRequired)
                return Redirect("/");
            IsBlockedFromPublicUrl = _srvConfig.IsBlockPasswordLogin(Request);
            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!_firstRunSetup.IsSetupRequired)
                return Redirect("/");
            IsBlockedFromPublicUrl = _srvConfig.IsBlockPasswordLogin(Request);
            if (IsBlockedFromPublicUrl)
                return Page();
            if (!ModelState.IsValid)
            {
                return Page();
            }
            var setPassResult = await _dbInitialiser.CreateAdminUserAsync(Input.NewPassword);
            if (setPassResult.Succeeded)
            {
                // Clearing the flag makes later requests to this page redirect for as long as it
                // stays false.
                _firstRunSetup.IsSetupRequired = false;
                return Redirect("/");
            }
            else
            {
                // Each Identity error goes under the empty model-level key, so it shows in the
                // page's error summary rather than next to a field.
                foreach (var e in setPassResult.Errors) {
                    ModelState.AddModelError(string.Empty, e.Description);
                }
                return Page();
            }
        }
        public class InputModel
        {
            [Required]
            [StringLength(100)]
            [DataType(DataType.Password)]
            [Display(Name = "Password")]
            [PasswordRequirements]
            public string NewPassword { get; set; }

            /// <summary>
            /// Validation fails when this value differs from NewPassword.
            /// </summary>
            [DataType(DataType.Password)]
            [Display(Name = "Confirm password")]
            [Compare(nameof(NewPassword), ErrorMessage = "The password and confirmation password do not match.")]
            public string ConfirmPassword { get; set; }
        }
    }
}
