/*
 * Serves a Razor page, open only to authenticated users, that creates a login account. A GET fills
 * the view with whether the Administrator role has any members and with WebRtc device, zone and
 * studio choices built from the collaboration server configuration. A POST validates the bound
 * input, creates the Identity user with its password, adds the requested roles and WebRtc claims,
 * and redirects to the user list. When validation or creation fails, the same view data is rebuilt
 * before the page is returned, because none of it is bound from the posted form.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Identity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.LoginManagement
{
    [Authorize]
    public class CreateUserModel : PageModel
    {
        private readonly UserManager<IdentityUser> _userManager;
        private readonly ICollaborationServerConfiguration _config;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]{
              new BreadCrumbInfo { DisplayName = "Login Management", Path = $"/LoginManagement" },
              new BreadCrumbInfo { DisplayName = "Users", Path = $"/LoginManagement/Users" },
              new BreadCrumbInfo { DisplayName = "Create User" },
              };

        public List<WebRtcDeviceOption> DeviceOptions { get; set; } = new List<WebRtcDeviceOption>();
        /// <summary>
        /// Starts as an empty JSON object so the view has valid JSON even before
        /// LoadDeviceOptionsAsync replaces it.
        /// </summary>
        public string ZonesByDeviceJson { get; set; } = "{}";
        public string StudiosByDeviceJson { get; set; } = "{}";

        public CreateUserModel(UserManager<IdentityUser> userManager, ICollaborationServerConfiguration config)
        {
            _userManager = userManager;
            _config = config;
        }

        /// <summary>
        /// Kept in TempData so the message survives the redirect and can be shown by the Users
        /// page.
        /// </summary>
        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public bool AnyDeviceHasZone { get; set; }
        /// <summary>
        /// True whenever the Administrator role has at least one member; no user is excluded from
        /// the count.
        /// </summary>
        public bool AnotherAdminExists { get; set; }

        public async Task OnGet()
        {
            var admins = await _userManager.GetUsersInRoleAsync("Administrator");
            AnotherAdminExists = admins.Any();
            await LoadDeviceOptionsAsync();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (ModelState.IsValid)
            {
                // EmailConfirmed mirrors the Azure AD choice, and Validate requires an Email in
                // exactly that case.
                var user = new IdentityUser { UserName = Input.UserName, Email = Input.Email, EmailConfirmed = Input.AzureAdAccess };
                // Password rules and duplicate checks are reported in result.Errors rather than
                // thrown, so failure falls through to the error loop below.
                var result = await _userManager.CreateAsync(user, Input.Password);
                if (result.Succeeded)
                {
                    if (Input.IsAdmin)
                    {
                        await _userManager.AddToRoleAsync(user, "Administrator");
                    }
                    if (Input.IsWebRtcToolUser)
                    {
                        await _userManager.AddToRoleAsync(user, "WebRtcToolUser");
                    }
                    // Every created user gets both claims: a null device id falls back to "all"
                    // and a null visibility to "system", matching the InputModel defaults.
                    await _userManager.AddClaimAsync(user, new Claim("WebRtcDeviceId", Input.DeviceId ?? "all"));
                    await _userManager.AddClaimAsync(user, new Claim("WebRtcVisibility", Input.Visibility ?? "system"));
                    // A zone or studio claim is added only when it matches the chosen visibility
                    // and has a value; for example, Visibility "studio" with ZoneValue "3" and
                    // StudioValue "7" yields only WebRtcStudioId "7".
                    if (Input.Visibility == "zone" && !string.IsNullOrEmpty(Input.ZoneValue))
                    {
                        await _userManager.AddClaimAsync(user, new Claim("WebRtcZoneId", Input.ZoneValue));
                    }
                    if (Input.Visibility == "studio" && !string.IsNullOrEmpty(Input.StudioValue))
                    {
                        await _userManager.AddClaimAsync(user, new Claim("WebRtcStudioId", Input.StudioValue));
                    }
                    StatusMessage = $"User {user.UserName} successfully created.";
                    return RedirectToPage("/LoginManagement/Users");
                }
                foreach (var error in result.Errors)
                {
                    // An empty key makes these model-level errors, shown in the validation summary
                    // rather than next to a field.
                    ModelState.AddModelError(string.Empty, error.Description);
                }
            }
            // Reached on invalid input or failed creation; the page is rendered again, so its
            // non-bound view data must be reloaded here.
            var admins = await _userManager.GetUsersInRoleAsync("Administrator");
            AnotherAdminExists = admins.Any();
            await LoadDeviceOptionsAsync();
            return Page();
        }

        /// <summary>
        /// Copies the four results of one builder call into the view properties; every path that
        /// renders the page calls it.
        /// </summary>
        private async Task LoadDeviceOptionsAsync()
        {
            var result = await WebRtcAccessOptionsBuilder.BuildAsync(_config);
            DeviceOptions = result.Devices;
            ZonesByDeviceJson = result.ZonesByDeviceJson;
            StudiosByDeviceJson = result.StudiosByDeviceJson;
            AnyDeviceHasZone = result.AnyDeviceHasZone;
        }

        public class InputModel : IValidatableObject
        {
            [Required]
            [StringLength(100, MinimumLength = 3)]
            public string UserName { get; set; }

            [Required]
            [StringLength(100)]
            [DataType(DataType.Password)]
            [PasswordRequirements]
            public string Password { get; set; }

            [DataType(DataType.Password)]
            public string ConfirmPassword { get; set; }

            [EmailAddress]
            public string Email { get; set; }

            public bool IsAdmin { get; set; }
            public bool AzureAdAccess { get; set; }
            public bool IsWebRtcToolUser { get; set; }

            public string DeviceId { get; set; } = "all";
            public string Visibility { get; set; } = "system";
            public string ZoneValue { get; set; }
            public string StudioValue { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                if (AzureAdAccess && string.IsNullOrWhiteSpace(Email))
                {
                    yield return new ValidationResult("Email is required when Azure AD access is selected.", new[] { nameof(Email) });
                }

                // The match check runs only when the password passes all PasswordRequirements
                // checks, so a password breaking a rule shows just its rule problems and no
                // mismatch message. The comparison is ordinal and case-sensitive.
                if (PasswordRequirementsAttribute.GetProblems(Password).Count == 0 && !string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
                {
                    yield return new ValidationResult("The password and confirmation password do not match.", new[] { nameof(ConfirmPassword) });
                }
            }
        }
    }
}
