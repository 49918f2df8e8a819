/*
 * Handles sign-in by user name and password on a Razor page. GET shows the form and clears any
 * leftover external sign-in cookie. POST stops early when the public-URL block or model validation
 * fails. It then checks access for an existing user before trying the password. Both handlers call
 * Prepare first, so ReturnUrl, the two block flags and the external login list always match the
 * current request, even when the page is returned early.
 */
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Identity;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Serilog;
using System.ComponentModel.DataAnnotations;

namespace BravoTo.WebHost.Areas.Identity.Pages.Account
{
    /// <summary>
    /// Sign-in with user name and password (the users have names, not e-mail addresses). Only
    /// administrators may use the web UI (UserAccessCheck), and password sign-in over a public URL is
    /// refused while the security setting blocks it.
    /// </summary>
    [AllowAnonymous]
    public class LoginModel : PageModel
    {
        private readonly SignInManager<IdentityUser> _signInManager;
        private readonly UserManager<IdentityUser> _userManager;
        private readonly ICollaborationServerConfiguration _srvConfig;
        private readonly ILogger _logger;

        public LoginModel(SignInManager<IdentityUser> signInManager, UserManager<IdentityUser> userManager, ICollaborationServerConfiguration srvConfig, ILogger logger)
        {
            _signInManager = signInManager;
            _userManager = userManager;
            _srvConfig = srvConfig;
            _logger = logger;
        }

        [BindProperty]
        public InputModel Input { get; set; }

        public IList<AuthenticationScheme> ExternalLogins { get; set; }

        public string ReturnUrl { get; set; }

        public bool IsBlockedFromPublicUrl { get; private set; }

        public bool IsExternalLoginBlockedFromPublicUrl { get; private set; }

        [TempData]
        public string ErrorMessage { get; set; }

        public class InputModel
        {
            [Required]
            [Display(Name = "User name")]
            public string UserName { get; set; }

            [Required]
            [DataType(DataType.Password)]
            public string Password { get; set; }

            [Display(Name = "Remember me?")]
            public bool RememberMe { get; set; }
        }

        public async Task OnGetAsync(string returnUrl = null)
        {
            // A message left in TempData by an earlier request is shown as a page-level model
            // error on the form.
            if (!string.IsNullOrEmpty(ErrorMessage))
                ModelState.AddModelError(string.Empty, ErrorMessage);

            // Signing out of the external scheme drops any unfinished external login cookie, so
            // each visit to the form starts without one.
            await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
            await Prepare(returnUrl);
        }

        public async Task<IActionResult> OnPostAsync(string returnUrl = null)
        {
            // Prepare runs before any early return because the page needs ReturnUrl and both flags
            // to render.
            await Prepare(returnUrl);
            // A blocked request never reaches the user lookup or PasswordSignInAsync, so no failed
            // attempt is counted toward lockout.
            if (IsBlockedFromPublicUrl || !ModelState.IsValid)
                return Page();

            var user = await _userManager.FindByNameAsync(Input.UserName);
            // Access is checked before the password, so a found user without access gets the
            // denial message whether or not the password is right. An unknown name falls through
            // to the generic failure below.
            if (user != null && !await UserAccessCheck.HasAccessAsync(_userManager, user))
            {
                ModelState.AddModelError(string.Empty, await UserAccessCheck.GetDeniedMessageAsync(_userManager, user));
                return Page();
            }

            // With lockoutOnFailure true, each wrong password counts toward lockout.
            var result = await _signInManager.PasswordSignInAsync(Input.UserName, Input.Password, Input.RememberMe, lockoutOnFailure: true);
            if (result.Succeeded)
            {
                _logger.Information("User {UserName} logged in.", Input.UserName);
                // LocalRedirect throws for a URL that is not local, so a returnUrl pointing to
                // another site is not followed.
                return LocalRedirect(ReturnUrl);
            }
            if (result.IsLockedOut)
            {
                _logger.Warning("User {UserName} is locked out.", Input.UserName);
                return RedirectToPage("./Lockout");
            }

            ModelState.AddModelError(string.Empty, "Invalid login attempt.");
            return Page();
        }

        private async Task Prepare(string returnUrl)
        {
            ReturnUrl = returnUrl ?? Url.Content("~/");
            IsBlockedFromPublicUrl = _srvConfig.IsBlockPasswordLogin(Request);
            IsExternalLoginBlockedFromPublicUrl = _srvConfig.IsBlockExternalLogin(Request);
            // When external login is blocked, the page gets an empty list instead of the
            // configured schemes, so it offers no external providers.
            ExternalLogins = IsExternalLoginBlockedFromPublicUrl ? new List<AuthenticationScheme>() : (await _signInManager.GetExternalAuthenticationSchemesAsync()).ToList();
        }
    }
}
