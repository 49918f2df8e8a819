/*
 * Edits the monitoring settings and the email sender used for monitoring. GET loads the stored
 * settings into a flat form model. Save parses and checks the administrator list and the fields of
 * the chosen send method against the stored settings, keeps stored secrets when their fields are
 * blank, and writes the result. Test builds a sender only from the stored settings and mails a
 * posted address. InitializeSendMethodOptions must run on every request that can render the page,
 * because SendMethodOptions is not bound or kept between requests. Each post handler reports
 * through StatusMessage and redirects.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Services.Email;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration
{
    [Authorize]
    public class MonitoringModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        /// <summary>
        /// Only OnPostTestAsync uses the logger, passing it to the email sender it builds.
        /// </summary>
        private readonly ILogger _logger;

        public MonitoringModel(ICollaborationServerConfiguration collaborationServerConfig, ILogger logger)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _logger = logger;
        }

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new() { DisplayName = "Configuration", Path = "/Configuration" },
            new() { DisplayName = "Monitoring" },
        };

        /// <summary>
        /// Each post handler sets this before redirecting. Failures are marked by an "Error: "
        /// prefix.
        /// </summary>
        [TempData]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Bound only on posts. OnGetAsync assigns it itself from the stored settings.
        /// </summary>
        [BindProperty]
        public InputModel Input { get; set; }

        public List<SelectListItem> SendMethodOptions { get; set; }

        public async Task OnGetAsync()
        {
            InitializeSendMethodOptions();

            var monitoringSettings = await _collaborationServerConfig.GetMonitoringSettings();
            Input = new InputModel
            {
                Enabled = monitoringSettings.Enabled,
                Muted = monitoringSettings.Muted,
                AdministratorEmails = string.Join("\n", monitoringSettings.AdministratorEmails ?? new List<string>()),

                DisplayName = monitoringSettings.EmailSender?.EmailDisplayName,
                EmailAddress = monitoringSettings.EmailSender?.EmailAddress,
                SendMethod = monitoringSettings.EmailSender?.SendMethod ?? EmailSendMethod.Smtp,
                Password = monitoringSettings.EmailSender?.EmailPassword,
                SmtpServerAddress = monitoringSettings.EmailSender?.SmtpServerAddress,
                SmtpServerPort = monitoringSettings.EmailSender?.SmtpServerPort ?? 0,
                UseSslTlsEncryption = monitoringSettings.EmailSender?.UseSslTlsEncryption ?? false,
                UseAuthentication = monitoringSettings.EmailSender?.UseAuthentication ?? true,
                CheckCertificateRevocation = monitoringSettings.EmailSender?.CheckCertificateRevocation ?? true,
                GraphApiAppId = monitoringSettings.EmailSender?.GraphApiClientId,
                GraphApiTenantId = monitoringSettings.EmailSender?.GraphApiTenantId,
                GraphApiAppSecret = monitoringSettings.EmailSender?.GraphApiAppSecret,
                ExpirationDate = monitoringSettings.EmailSender?.ExpirationDate,
            };
        }

        public async Task<IActionResult> OnPostSaveAsync()
        {
            // The options are rebuilt on every post, because returning Page() on a validation
            // error needs the list for the dropdown.
            InitializeSendMethodOptions();
            // Addresses typed in the textarea are parsed once here, and this list is both
            // validated and saved.
            var administratorEmails = ParseAdministratorEmails(Input.AdministratorEmails);

            // Emails are required only while monitoring is enabled. A disabled configuration may
            // be saved with an empty list.
            if (Input.Enabled && administratorEmails.Count == 0)
                ModelState.AddModelError("Input.AdministratorEmails", "At least one administrator email address is required while monitoring is enabled.");

            foreach (var email in administratorEmails)
            {
                // Every parsed address is validated separately. Each invalid entry adds its own
                // error under the same field.
                if (!new EmailAddressAttribute().IsValid(email))
                    ModelState.AddModelError("Input.AdministratorEmails", $"\"{email}\" is not a valid email address.");
            }

            // The stored settings are read before the send-method checks, because the password and
            // secret rules below and the merge after them depend on what is already stored. A null
            // result counts as nothing stored.
            var latestConfiguration = await _collaborationServerConfig.GetMonitoringSettings();

            // SendMethod 1 means SMTP and 0 means the Graph API sender, matching the option values
            // below. Any other value skips both checks.
            if (Input.SendMethod == EmailSendMethod.Smtp)
            {
                // A two-character entry such as "ab" fails, and "abc" passes.
                if (string.IsNullOrEmpty(Input.SmtpServerAddress) || Input.SmtpServerAddress.Length < 3)
                    ModelState.AddModelError("Input.SmtpServerAddress",
                        "The \"SMTP Server\" field is required and must contain at least three characters.");

                // Port 0 passes this check.
                if (Input.SmtpServerPort < 0 || Input.SmtpServerPort > 65535)
                    ModelState.AddModelError("Input.SmtpServerPort",
                        "The \"SMTP Server Port\" field must be between 0 and 65535.");

                // A password is required only when none is stored yet. An empty field keeps the
                // stored value.
                if (string.IsNullOrEmpty(latestConfiguration?.EmailSender?.EmailPassword) && string.IsNullOrEmpty(Input.Password))
                    ModelState.AddModelError("Input.Password", "Password is required for new configuration.");
            }
            else if (Input.SendMethod == EmailSendMethod.GraphApi)
            {
                // Only null or empty fails here, so a value of spaces passes.
                if (string.IsNullOrEmpty(Input.GraphApiAppId))
                    ModelState.AddModelError("Input.GraphApiAppId", "The \"App ID\" field is required.");

                if (string.IsNullOrEmpty(Input.GraphApiTenantId))
                    ModelState.AddModelError("Input.GraphApiTenantId", "The \"Tenant ID\" field is required.");

                // The same rule applies to the client secret: it is required only when no secret
                // is stored yet.
                if (string.IsNullOrEmpty(latestConfiguration?.EmailSender?.GraphApiAppSecret) && string.IsNullOrEmpty(Input.GraphApiAppSecret))
                    ModelState.AddModelError("Input.GraphApiAppSecret", "Client secret is required for new configuration.");
            }

            // Errors from the InputModel attributes are also counted here, such as a missing
            // display name or an invalid sender address. Those apply whichever send method is
            // chosen.
            if (!ModelState.IsValid)
                return Page();

            // SMTP and Graph fields are both saved, whichever method is selected. A blank password
            // or secret is replaced with the stored one, so an unchanged form keeps the existing
            // credentials.
            var settings = new MonitoringSettingsModel
            {
                Enabled = Input.Enabled,
                Muted = Input.Muted,
                AdministratorEmails = administratorEmails,
                EmailSender = new MonitoringEmailSenderModel
                {
                    EmailDisplayName = Input.DisplayName,
                    EmailAddress = Input.EmailAddress,
                    SendMethod = Input.SendMethod,
                    EmailPassword = string.IsNullOrEmpty(Input.Password) ? latestConfiguration?.EmailSender?.EmailPassword : Input.Password,
                    SmtpServerAddress = Input.SmtpServerAddress,
                    SmtpServerPort = Input.SmtpServerPort,
                    UseSslTlsEncryption = Input.UseSslTlsEncryption,
                    UseAuthentication = Input.UseAuthentication,
                    CheckCertificateRevocation = Input.CheckCertificateRevocation,
                    GraphApiClientId = Input.GraphApiAppId,
                    GraphApiTenantId = Input.GraphApiTenantId,
                    GraphApiAppSecret = string.IsNullOrEmpty(Input.GraphApiAppSecret) ? latestConfiguration?.EmailSender?.GraphApiAppSecret : Input.GraphApiAppSecret,
                    ExpirationDate = Input.ExpirationDate,
                },
            };

            // An exception from this call is not caught in this handler, so no status message is
            // set in that case.
            await _collaborationServerConfig.SetMonitoringSettings(settings, writeToConfig: true);
            StatusMessage = "Monitoring settings successfully updated.";
            return RedirectToPage();
        }

        /// <summary>
        /// Everything inside the try only sets StatusMessage, so each path ends in a redirect back
        /// to the page.
        /// </summary>
        public async Task<IActionResult> OnPostTestAsync()
        {
            try
            {
                var latestConfiguration = await _collaborationServerConfig.GetMonitoringSettings();
                // The test uses only the saved configuration, not unsaved form values, so changes
                // must be saved before they can be tested.
                if (latestConfiguration?.EmailSender == null || string.IsNullOrEmpty(latestConfiguration.EmailSender.EmailAddress))
                {
                    StatusMessage = "Error: Save the sender configuration before sending a test email.";
                    return RedirectToPage();
                }

                // The recipient is read from a raw form field outside the bound input model and is
                // not validated here.
                var recipient = (string)Request.Form["test_email"];
                // The stored sender settings are copied field by field. The stored display name
                // becomes SenderDisplayName.
                var emailConfig = new EmailSenderConfig
                {
                    SmtpServerAddress = latestConfiguration.EmailSender.SmtpServerAddress,
                    SmtpServerPort = latestConfiguration.EmailSender.SmtpServerPort,
                    SenderDisplayName = latestConfiguration.EmailSender.EmailDisplayName,
                    SenderMail = latestConfiguration.EmailSender.EmailAddress,
                    SenderPassword = latestConfiguration.EmailSender.EmailPassword,
                    UseSslTlsEncryption = latestConfiguration.EmailSender.UseSslTlsEncryption,
                    UseAuthentication = latestConfiguration.EmailSender.UseAuthentication,
                    CheckCertificateRevocation = latestConfiguration.EmailSender.CheckCertificateRevocation,
                    GraphApiClientId = latestConfiguration.EmailSender.GraphApiClientId,
                    GraphApiTenantId = latestConfiguration.EmailSender.GraphApiTenantId,
                    GraphApiAppSecret = latestConfiguration.EmailSender.GraphApiAppSecret,
                    SendMethod = latestConfiguration.EmailSender.SendMethod,
                };

                // SendMethod 0 selects the Graph API sender. Every other value falls back to the
                // SMTP sender.
                IEmailSender emailSender = emailConfig.SendMethod switch
                {
                    EmailSendMethod.GraphApi => new GraphApiEmailSender(emailConfig, _logger),
                    _ => new EmailSender(emailConfig, _logger),
                };

                // The sender reports the outcome through Success and ErrorMessage on the result.
                var result = await emailSender.Send(new SendEmailOptions
                {
                    TargetMail = recipient,
                    Subject = "MAGIC BravoTo - Monitoring Test Email",
                    BodyFormat = MimeKit.Text.TextFormat.Plain,
                    BodyText = "This is a test email from the MAGIC BravoTo monitoring service.",
                });

                // A failed send is reported as a status message and not thrown. Exceptions from
                // the whole test are also caught and shown to the user.
                StatusMessage = result.Success ? $"Email successfully sent to target {recipient}." : $"Error: {result.ErrorMessage}";
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user as it stands.
                StatusMessage = $"Error: {ex.Message}";
            }

            return RedirectToPage();
        }

        /// <summary>
        /// The values must match the SendMethod numbers checked in OnPostSaveAsync and in
        /// OnPostTestAsync.
        /// </summary>
        private void InitializeSendMethodOptions()
        {
            // Value strings bind to the int Input.SendMethod when the form is posted.
            SendMethodOptions = new List<SelectListItem>
            {
                new() { Value = "0", Text = "Microsoft" },
                new() { Value = "1", Text = "Others" },
            };
        }

        private List<string> ParseAdministratorEmails(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();

            return raw.Split(new[] { '\n', '\r', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(e => e.Trim())
                      .Where(e => !string.IsNullOrEmpty(e))
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .ToList();
        }

        public class InputModel
        {
            public bool Enabled { get; set; }

            public bool Muted { get; set; }

            /// <summary>
            /// The raw textarea text. It is validated only after ParseAdministratorEmails has split
            /// it.
            /// </summary>
            public string AdministratorEmails { get; set; }

            [Required(ErrorMessage = "The \"Display Name\" field must contain at least one character.")]
            [MinLength(1)]
            public string DisplayName { get; set; }

            /// <summary>
            /// The sender address is required even while monitoring is disabled.
            /// </summary>
            [Required(ErrorMessage = "The \"Email Address\" field is required.")]
            [EmailAddress(ErrorMessage = "Please enter a valid Email Address")]
            public string EmailAddress { get; set; }

            /// <summary>
            /// Left blank on save, this keeps the stored password.
            /// </summary>
            public string Password { get; set; }

            public string SmtpServerAddress { get; set; }

            /// <summary>
            /// A non-numeric entry fails model binding and adds a model error before the range
            /// check in OnPostSaveAsync.
            /// </summary>
            public int SmtpServerPort { get; set; }

            public bool UseSslTlsEncryption { get; set; }

            public string GraphApiAppId { get; set; }

            public string GraphApiTenantId { get; set; }

            /// <summary>
            /// Left blank on save, this keeps the stored secret.
            /// </summary>
            public string GraphApiAppSecret { get; set; }

            /// <summary>
            /// Saved as posted, with no check.
            /// </summary>
            public DateTime? ExpirationDate { get; set; }

            /// <summary>
            /// On a non-nullable int, Required never fails. If the field is not posted, the
            /// initializer value 1 stays.
            /// </summary>
            [Required(ErrorMessage = "Please select an email configuration method.")]
            public int SendMethod { get; set; } = 1;

            /// <summary>
            /// This default and the one below match the values OnGetAsync uses when no sender is
            /// stored.
            /// </summary>
            public bool UseAuthentication { get; set; } = true;

            public bool CheckCertificateRevocation { get; set; } = true;
        }
    }
}
