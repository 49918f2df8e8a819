/*
 * Tests the admin web UI end to end, driving it with plain HTTP form posts and reading back the
 * HTML and config.json. Most tests run on an in-process `HostRun`, whose first-run setup is
 * already done, so `Login` alone opens the pages. One test starts the host as a separate
 * `AppProcess` and walks through the initial setup itself. Every POST goes through `Post`, which
 * first GETs the same path to pick up the antiforgery token from the form. `GetPage` and `Post`
 * both assert the status code and put the response into the failure message.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models.ApiModels;

namespace BravoTo.WebHost.Tests
{
    /// <summary>
    /// The admin web UI through the host: the pages open from the menu, their forms save into config.json and a
    /// new host shows the saved values, and invalid input comes back with its message.
    /// </summary>
    public class PageTests
    {
        [Fact]
        public async Task AfterTheInitialSetupAndTheLogin_EveryPageOfTheMenuOpens()
        {
            using var app = await AppProcess.Start();
            // The client does not follow redirects, so a fresh process with no admin user shows
            // the redirect to the initial setup as the Location header of the first response.
            Assert.Equal("/Identity/Account/InitialSetup", (await app.Client.GetAsync("/")).Headers.Location.OriginalString);
            // A null handler posts to the page's default handler, and the default expected status
            // of `Post` is a redirect, which is how a saved form answers.
            await Post(app.Client, "/Identity/Account/InitialSetup", null,
                new() { ["Input.NewPassword"] = HostRun.AdminPassword, ["Input.ConfirmPassword"] = HostRun.AdminPassword });
            await Login(app.Client);

            string dashboard = await GetPage(app.Client, "/");
            // Collects the href of each anchor whose class list starts with the sidebar link
            // classes, keeping only paths that begin with a slash.
            var menuLinks = Regex.Matches(dashboard, "<a href=\"(/[^\"]*)\"\\s+class=\"d-inline-block rounded sidebar-link")
                .Select(m => m.Groups[1].Value).ToList();
            // The failure message lists the links that were found, so a lower count shows which
            // menu entries are missing.
            Assert.True(menuLinks.Count >= 19, string.Join(" ", menuLinks));
            foreach (var link in menuLinks)
            {
                // `GetPage` asserts a 200 for each link, so a page that throws or redirects fails
                // the test.
                await GetPage(app.Client, link);
            }
        }

        [Fact]
        public async Task EachFormPage_AndTheDevicePages_RenderForTheAdmin_WithTheirFields()
        {
            await using var run = await HostRun.Start();
            await Login(run.Client);
            // The device is written through the configuration service rather than the form, so
            // that the pages below have a real device id to render.
            string deviceId = await AddDevice(run, "Desk1");

            // Maps each page path to the `name` attributes its form must contain. The devices list
            // is only checked for its antiforgery token. `test_email` is a field without the
            // `Input.` prefix.
            var fields = new Dictionary<string, string[]>
            {
                ["/Configuration/Pbx"] = new[] { "Input.Ip", "Input.Port" },
                ["/Configuration/Security"] = new[] { "Input.BlockPasswordLoginFromPublicUrl", "Input.BlockExternalLoginFromPublicUrl", "Input.BlockApiAccessFromPublicUrl" },
                ["/Configuration/Monitoring"] = new[] { "Input.Enabled", "Input.AdministratorEmails", "Input.SendMethod", "Input.SmtpServerAddress", "Input.GraphApiAppId", "test_email" },
                ["/Configuration/ConnectionQuality"] = new[] { "Input.Enabled", "Input.Teams.AcceptableLossPercent", "Input.WebRtc.JitterLimitMs", "Input.WhatsApp.StreamLostSec" },
                ["/Configuration/Devices"] = new[] { "__RequestVerificationToken" },
                ["/Configuration/Devices?deviceId=" + deviceId] = new[] { "Input.Id", "Input.DeviceName", "Input.DeviceType" },
                ["/Configuration/HybridDevices/AddHybridDevice"] = new[] { "Input.DeviceName", "Input.DeviceType" },
                [$"/Configuration/HybridStudioResources/MicrosoftTeams/{deviceId}/1"] = new[] { "Input.Name", "Input.AppId", "Input.TenantId", "Input.AppSecret", "Input.UserMail" },
                [$"/Configuration/HybridStudioResources/Ndi/{deviceId}/1"] = new[] { "Input.SenderName", "Input.Logo", "Input.LogoFilePath", "Input.NdiSourceUrl" },
                [$"/Configuration/HybridStudioResources/WhatsAppConfig/{deviceId}/1"] = new[] { "Input.CountryName", "Input.CountryCode", "Input.PhoneNumber", "Input.ApiKey", "CallingInput.Enabled" },
                ["/Configuration/CollaborationTools/MicrosoftTeams"] = new[] { "Input.ServerUrl", "Input.MediaFqdn", "Input.Certificate", "Input.InternalMediaPort" },
                ["/Configuration/CollaborationTools/WebRtc"] = new[] { "Input.BaseUrl", "Input.MinRtpPort", "Input.TurnServer3Password", "Input.MaxVideoReceiveResolution" },
                ["/Configuration/CollaborationTools/WhatsApp"] = new[] { "Input.PublicServerUrl", "Input.WebhookUsername", "Input.WebhookPassword", "Input.StunUrl" },
                ["/Administration/ImportExport"] = new[] { "Input.ConfigFile" },
                ["/LoginManagement/CreateUser"] = new[] { "Input.UserName", "Input.Password", "Input.ConfirmPassword", "Input.IsAdmin", "Input.DeviceId", "Input.Visibility" },
            };
            foreach (var page in fields)
            {
                string html = await GetPage(run.Client, page.Key);
                foreach (var field in page.Value)
                {
                    // This is a plain substring search over the whole page, so a hidden input with
                    // that name also counts.
                    Assert.True(html.Contains($"name=\"{field}\""), $"{page.Key} has no field {field}");
                }
            }

            // The device pages and the dashboard's dialogs.
            Assert.Contains("Desk1", await GetPage(run.Client, $"/Configuration/Devices/{deviceId}/1"));
            Assert.Contains("Desk1", await GetPage(run.Client, "/Home/StatusMonitor"));
            await GetPage(run.Client, $"/Home/WebRtcLinks?deviceId={deviceId}&studio=1");
            // The dashboard's partial handlers are called with GET query parameters and answer an
            // HTML fragment.
            Assert.Contains("Desk1", await GetPage(run.Client, "/?handler=HybridDeviceInfoPartial&hybridDeviceId=" + deviceId));
            Assert.Contains("call-stats", await GetPage(run.Client, "/?handler=CallStatsDialogPartial&deviceName=Desk1&accountIndex=1"));
        }

        [Fact]
        public async Task EachForm_SavesIntoConfigJson_AndANewHostShowsTheSavedValues()
        {
            // These are declared outside the first `await using` block because the second host
            // below reuses the same content root and device.
            string contentRoot;
            string deviceId;
            // The block disposes the first host before the second host starts, so two hosts never
            // share the database file and config.json at the same time.
            await using (var run = await HostRun.Start())
            {
                contentRoot = run.ContentRoot;
                await Login(run.Client);

                // `FreeUdpPort` returns a loopback UDP port that was unbound at the moment it was
                // checked.
                await Post(run.Client, "/Configuration/Pbx", null, new() { ["Input.Ip"] = "127.0.0.1", ["Input.Port"] = HostRun.FreeUdpPort().ToString() });
                await Post(run.Client, "/Configuration/Security", null, new() { ["Input.BlockApiAccessFromPublicUrl"] = "true" });
                // A second save with the password field left blank keeps the stored password.
                foreach (var password in new[] { "Smtp-Secret1", "" })
                {
                    // The first pass stores a password. The second pass sends an empty one, and
                    // the assertion after the loop shows that the stored value survives.
                    await Post(run.Client, "/Configuration/Monitoring", "Save", new()
                    {
                        ["Input.Enabled"] = "true",
                        ["Input.AdministratorEmails"] = "ops@studio.test",
                        ["Input.SendMethod"] = "1",
                        ["Input.DisplayName"] = "Monitor",
                        ["Input.EmailAddress"] = "monitor@studio.test",
                        ["Input.SmtpServerAddress"] = "smtp.studio.test",
                        ["Input.SmtpServerPort"] = "2525",
                        ["Input.Password"] = password
                    });
                }
                // Read through the configuration service, so the check covers the kept password
                // and does not depend on the page echoing it.
                Assert.Equal("Smtp-Secret1", (await run.Configuration.GetMonitoringSettings()).EmailSender.EmailPassword);
                await Post(run.Client, "/Configuration/ConnectionQuality", "Save", new()
                {
                    ["Input.Enabled"] = "true",
                    ["Input.Teams.AcceptableLossPercent"] = "1.5",
                    ["Input.Teams.BadLossPercent"] = "7",
                    ["Input.Teams.JitterLimitMs"] = "45",
                    ["Input.Teams.MeasurementIntervalSec"] = "5",
                    ["Input.Teams.StreamLostSec"] = "9"
                });
                await Post(run.Client, "/Configuration/CollaborationTools/WebRtc", null, new() { ["Input.BaseUrl"] = "https://webrtc.studio.test", ["Input.StunUrl"] = "stun:stun.studio.test:3478" });
                await Post(run.Client, "/Configuration/CollaborationTools/WhatsApp", null, new()
                {
                    ["Input.PublicServerUrl"] = "https://wa.studio.test",
                    ["Input.WebhookUsername"] = "hookuser",
                    ["Input.WebhookPassword"] = "Hook-Passw0rd!"
                });

                // Devices: add, rename, and a studio resource of the renamed device.
                await Post(run.Client, "/Configuration/HybridDevices/AddHybridDevice", null, new() { ["Input.DeviceName"] = "Desk1", ["Input.DeviceType"] = nameof(HybridDeviceType.MAGIC_TH6) });
                // A fresh content root holds only this device, so `Single` finds it. It throws if
                // the add produced no device or several.
                deviceId = (await run.Configuration.GetHybridDeviceSettings()).Single().Id;
                // The path already has a query, so `Post` appends `&handler=Update` instead of
                // `?handler=Update`.
                await Post(run.Client, "/Configuration/Devices?deviceId=" + deviceId, "Update", new() { ["Input.Id"] = deviceId, ["Input.DeviceName"] = "Desk2", ["Input.DeviceType"] = nameof(HybridDeviceType.MAGIC_TH6) });
                // Studio slot 2 is used here and slot 1 below, so the check covers resources
                // stored per studio index.
                await Post(run.Client, $"/Configuration/HybridStudioResources/Ndi/{deviceId}/2", "Save", new() { ["Input.SenderName"] = "Studio2Out" });
                await Post(run.Client, $"/Configuration/HybridStudioResources/MicrosoftTeams/{deviceId}/1", "Save", new()
                {
                    ["Input.Name"] = "StudioBot",
                    ["Input.AppId"] = "0d5c3f5e-1111-4222-8333-944455556666",
                    ["Input.TenantId"] = "7a1b2c3d-aaaa-4bbb-8ccc-ddddeeeeffff",
                    ["Input.AppSecret"] = "bot-secret",
                    ["Input.UserMail"] = "bot@studio.test"
                });

                // The file is read directly from disk to show the values were written out and are
                // not only held in memory.
                string config = File.ReadAllText(Path.Combine(contentRoot, "config.json"));
                foreach (var saved in new[] { "127.0.0.1", "ops@studio.test", "smtp.studio.test", "1.5", "https://webrtc.studio.test", "https://wa.studio.test", "hookuser", "Desk2", "Studio2Out", "StudioBot" })
                {
                    Assert.True(config.Contains(saved), $"config.json lacks {saved}");
                }
                // The rename replaced the old name instead of adding a second entry.
                Assert.DoesNotContain("Desk1", config);
            }

            // Passing the existing content root makes the new host load the config.json and
            // database written above.
            await using var second = await HostRun.Start(contentRoot);
            await Login(second.Client);
            Assert.Contains("value=\"127.0.0.1\"", await GetPage(second.Client, "/Configuration/Pbx"));
            // Accepts the `checked` attribute on either side of the `name` attribute. `[^>]*`
            // keeps both halves of the match inside a single tag.
            Assert.Matches("name=\"Input.BlockApiAccessFromPublicUrl\"[^>]*checked|checked[^>]*name=\"Input.BlockApiAccessFromPublicUrl\"", await GetPage(second.Client, "/Configuration/Security"));
            Assert.Contains("ops@studio.test", await GetPage(second.Client, "/Configuration/Monitoring"));
            Assert.Contains("value=\"45\"", await GetPage(second.Client, "/Configuration/ConnectionQuality"));
            Assert.Contains("value=\"https://webrtc.studio.test\"", await GetPage(second.Client, "/Configuration/CollaborationTools/WebRtc"));
            Assert.Contains("value=\"hookuser\"", await GetPage(second.Client, "/Configuration/CollaborationTools/WhatsApp"));
            Assert.Contains("Desk2", await GetPage(second.Client, "/Configuration/Devices"));
            Assert.Contains("value=\"Studio2Out\"", await GetPage(second.Client, $"/Configuration/HybridStudioResources/Ndi/{deviceId}/2"));
            Assert.Contains("value=\"StudioBot\"", await GetPage(second.Client, $"/Configuration/HybridStudioResources/MicrosoftTeams/{deviceId}/1"));

            // Delete the device.
            await Post(second.Client, "/Configuration/Devices", "Delete&deviceId=" + deviceId, new());
            Assert.Empty(await second.Configuration.GetHybridDeviceSettings());
            Assert.DoesNotContain("Desk2", File.ReadAllText(Path.Combine(contentRoot, "config.json")));
        }

        [Fact]
        public async Task StudioGuestPageSettings_WithLogoAndMailTemplate_AreSavedAndReadBack()
        {
            await using var run = await HostRun.Start();
            await Login(run.Client);
            string deviceId = await AddDevice(run, "Desk1");
            // The page is addressed by device id and studio index 1.
            string page = $"/Configuration/HybridStudioResources/WebRtcClient/{deviceId}/1";
            // A studio without a template keeps the invitation tool's templates when its page is saved.
            Assert.Matches("checked=\"checked\"[^>]*name=\"MailTemplate.UseInvitationManagerDefault\"", await GetPage(run.Client, page));

            // A file upload needs multipart content, which `Post` cannot send, so the token is
            // fetched separately and the form is built by hand.
            var form = new MultipartFormDataContent
            {
                { new StringContent(await Token(run.Client, page)), "__RequestVerificationToken" },
                { new StringContent("Radio One"), "Input.Name" },
                { new StringContent("Invitation: {LBL}"), "MailTemplate.SubjectTemplate" },
                { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47 }), "Logo", "logo.png" }
            };
            // Posted directly to the Save handler. A redirect means the form was accepted.
            Assert.Equal(HttpStatusCode.Redirect, (await run.Client.PostAsync(page + "?handler=Save", form)).StatusCode);

            string html = await GetPage(run.Client, page);
            Assert.Contains("value=\"Radio One\"", html);
            Assert.Contains("value=\"Invitation: {LBL}\"", html);
            // The stored logo path is built from the device id and studio index. A device id `abc`
            // in studio 1 gives `webrtcclientlogos/abc_1.png`.
            Assert.Contains($"value=\"webrtcclientlogos/{deviceId}_1.png\"", html);
            // The file lands under wwwroot in this run's content root, so it is removed together
            // with the temporary folder.
            Assert.True(File.Exists(Path.Combine(run.ContentRoot, "wwwroot", "webrtcclientlogos", deviceId + "_1.png")));
        }

        [Fact]
        public async Task StudioEmailSender_IsSavedAndReadBackWithItsSendMethod_AndAnEmptyAddressIsRefused()
        {
            await using var run = await HostRun.Start();
            await Login(run.Client);
            string deviceId = await AddDevice(run, "Desk1");
            string page = $"/Configuration/HybridStudioResources/EmailSender/{deviceId}/1";

            // An invalid form is rendered again with status 200 instead of redirecting, so 200 is
            // the expected status here.
            var empty = await Post(run.Client, page, "Save", new() { ["Input.EmailAddress"] = "" }, HttpStatusCode.OK);
            Assert.Contains("The sender e-mail address is required.", await empty.Content.ReadAsStringAsync());
            // Null for device and studio 1 shows that the refused form stored nothing.
            Assert.Null(await run.Configuration.GetEmailSenderConfig(deviceId, 1));

            await Post(run.Client, page, "Save", new() { ["Input.SendMethod"] = "0", ["Input.EmailAddress"] = "studio1@example.org", ["Input.SmtpServerAddress"] = "smtp.example.org" });
            string html = await GetPage(run.Client, page);
            Assert.Contains("value=\"studio1@example.org\"", html);
            // The saved send method `0` comes back as the selected option.
            Assert.Contains("<option value=\"0\" selected=\"selected\">", html);
            // The device overview shows send method 0 with the label `Others`.
            Assert.Contains("<tr><th>Send method</th><td>Others</td></tr>", await GetPage(run.Client, $"/Configuration/Devices/{deviceId}/1"));
        }

        [Fact]
        public async Task ExportFactoryResetImport_AndUserCreateDelete_GoThroughTheirPages()
        {
            await using var run = await HostRun.Start();
            await Login(run.Client);
            await AddDevice(run, "Desk1");
            string configPath = Path.Combine(run.ContentRoot, "config.json");

            // Export answers 200 with the configuration in the response body instead of
            // redirecting.
            var export = await Post(run.Client, "/Administration/ImportExport", "Export", new(), HttpStatusCode.OK);
            string exported = await export.Content.ReadAsStringAsync();
            Assert.Contains("Desk1", exported);

            // The factory reset is posted with only the token. The two checks that follow show it
            // cleared both the in-memory settings and config.json.
            await Post(run.Client, "/Administration/SetFactorySettings", null, new());
            Assert.Empty(await run.Configuration.GetHybridDeviceSettings());
            Assert.DoesNotContain("Desk1", File.ReadAllText(configPath));

            // The upload is multipart, so the token comes from a separate GET of the import page.
            string token = await Token(run.Client, "/Administration/ImportExport");
            var upload = new MultipartFormDataContent
            {
                { new StringContent(token), "__RequestVerificationToken" },
                { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(exported)), "Input.ConfigFile", "BravoToConfig.json" }
            };
            var imported = await run.Client.PostAsync("/Administration/ImportExport?handler=Import", upload);
            Assert.Equal(HttpStatusCode.Redirect, imported.StatusCode);
            // After the import exactly one device exists again, and it has the exported name.
            Assert.Equal("Desk1", (await run.Configuration.GetHybridDeviceSettings()).Single().DeviceName);
            Assert.Contains("Desk1", File.ReadAllText(configPath));

            await Post(run.Client, "/LoginManagement/CreateUser", null, new()
            {
                ["Input.UserName"] = "editor",
                ["Input.Password"] = "Ed1tor-Passw0rd!",
                ["Input.ConfirmPassword"] = "Ed1tor-Passw0rd!",
                ["Input.IsWebRtcToolUser"] = "true"
            });
            string users = await GetPage(run.Client, "/LoginManagement/Users");
            // Starts at the `<td>editor` cell and matches forward without crossing `</tr>`, so the
            // userId found belongs to the same table row. `Singleline` lets the dot span line
            // breaks. The capture requires 36 hex digits and dashes.
            string editorId = Regex.Match(users, "<td>editor\\b(?:(?!</tr>).)*userId=([0-9a-f-]{36})", RegexOptions.Singleline).Groups[1].Value;
            // An empty capture means the row or its delete link was not found.
            Assert.NotEmpty(editorId);
            // As for devices, the extra query pair is appended after `handler=Delete`.
            await Post(run.Client, "/LoginManagement/Users", "Delete&userId=" + editorId, new());
            Assert.DoesNotContain("<td>editor", await GetPage(run.Client, "/LoginManagement/Users"));
        }

        [Fact]
        public async Task InvalidInput_ComesBackWithItsValidationMessage_AndNothingIsSaved()
        {
            await using var run = await HostRun.Start();
            await Login(run.Client);

            var emptyName = await Post(run.Client, "/Configuration/HybridDevices/AddHybridDevice", null,
                new() { ["Input.DeviceName"] = "", ["Input.DeviceType"] = nameof(HybridDeviceType.MAGIC_TH6) }, HttpStatusCode.OK);
            // The page is HTML-encoded, so the quotes in the message appear as `&quot;`.
            Assert.Contains("The &quot;Device Name&quot; field is requiered", await emptyName.Content.ReadAsStringAsync());
            Assert.Empty(await run.Configuration.GetHybridDeviceSettings());

            await AddDevice(run, "Desk1");
            string desk2 = await AddDevice(run, "Desk2");
            // `DESK1` differs from the existing `Desk1` only in letter case, and the test expects
            // it to be refused as a name already in use.
            var takenName = await Post(run.Client, "/Configuration/Devices?deviceId=" + desk2, "Update",
                new() { ["Input.Id"] = desk2, ["Input.DeviceName"] = "DESK1", ["Input.DeviceType"] = nameof(HybridDeviceType.MAGIC_TH6) }, HttpStatusCode.OK);
            Assert.Contains("A device named DESK1 already exists.", await takenName.Content.ReadAsStringAsync());
            // The refused rename left the stored name as it was.
            Assert.Equal("Desk2", (await run.Configuration.GetHybridDeviceSettings(desk2)).DeviceName);

            // `300.1.2` has only three parts, and its first part is above 255.
            var badIp = await Post(run.Client, "/Configuration/Pbx", null, new() { ["Input.Ip"] = "300.1.2", ["Input.Port"] = "5064" }, HttpStatusCode.OK);
            Assert.Contains("must be a valid IP address", await badIp.Content.ReadAsStringAsync());
            Assert.NotEqual("300.1.2", run.Configuration.GetPbxSettings().Ip);

            // `many` cannot be read as a number for the loss limit.
            var badLoss = await Post(run.Client, "/Configuration/ConnectionQuality", "Save",
                new() { ["Input.Teams.AcceptableLossPercent"] = "many", ["Input.Teams.BadLossPercent"] = "5" }, HttpStatusCode.OK);
            Assert.Contains("Microsoft Teams: &quot;many&quot; is not a valid packet loss limit", await badLoss.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task WebRtcGuestPage_SpeaksTheBrowsersLanguage()
        {
            await using var run = await HostRun.Start();
            // Each pair is a browser language and the heading expected in that language.
            foreach (var (language, heading) in new[] { ("de-DE", "Link nicht gefunden"), ("en-US", "Link not found") })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/webrtc?id=not-a-link");
                // The language is set on each request, so one client can ask for both languages.
                request.Headers.AcceptLanguage.ParseAdd(language);
                // No login is needed, and the status is not checked. Only the rendered heading is
                // compared.
                string html = await (await run.Client.SendAsync(request)).Content.ReadAsStringAsync();
                Assert.Contains($"<h2>{heading}</h2>", html);
            }
        }

        /// <summary>
        /// Adds a device through the configuration service and finds it by name, because the id is
        /// assigned when the device is stored. `Single` throws if two devices share the name.
        /// </summary>
        private static async Task<string> AddDevice(HostRun run, string name)
        {
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = name, DeviceType = HybridDeviceType.MAGIC_TH6 });
            return (await run.Configuration.GetHybridDeviceSettings()).Single(d => d.DeviceName == name).Id;
        }

        private static async Task Login(HttpClient client)
        {
            // Logs in as `admin` with the password `HostRun` sets. A redirect means success, and
            // the cookie container keeps the session for later requests.
            await Post(client, "/Identity/Account/Login", null, new() { ["Input.UserName"] = "admin", ["Input.Password"] = HostRun.AdminPassword });
        }

        private static async Task<string> GetPage(HttpClient client, string path)
        {
            // Redirects are not followed, so a redirect to the login page fails this check, and
            // the Location header appears in the message.
            var response = await client.GetAsync(path);
            string html = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"GET {path}: {(int)response.StatusCode} {response.Headers.Location} {html}");
            return html;
        }

        private static async Task<string> Token(HttpClient client, string path)
        {
            // The pattern expects the attributes in the order name, type, value.
            var token = Regex.Match(await GetPage(client, path), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            Assert.True(token.Success, $"{path} has no antiforgery token");
            return token.Groups[1].Value;
        }

        /// <summary>Posts a form of the page (to its named handler) and expects the redirect a saved form answers with.</summary>
        private static async Task<HttpResponseMessage> Post(HttpClient client, string path, string handler, Dictionary<string, string> fields,
            HttpStatusCode expected = HttpStatusCode.Redirect)
        {
            // This writes into the caller's dictionary. The token comes from a GET of the same
            // path and query that is about to be posted.
            fields["__RequestVerificationToken"] = await Token(client, path);
            // For example, path `/Configuration/Devices?deviceId=7` with handler `Update` gives
            // `/Configuration/Devices?deviceId=7&handler=Update`. With a null handler the path is
            // used unchanged.
            string url = handler == null ? path : path + (path.Contains('?') ? "&" : "?") + "handler=" + handler;
            var response = await client.PostAsync(url, new FormUrlEncodedContent(fields));
            Assert.True(response.StatusCode == expected,
                $"POST {url}: {(int)response.StatusCode} {response.Headers.Location} {await response.Content.ReadAsStringAsync()}");
            return response;
        }
    }
}
