/*
 * Integration tests that start the web host, drive it over HTTP and through its configuration
 * service, and check the redirects, stored settings, device registrations, API answers and mails
 * that follow. Most tests start a fresh host with HostRun.Start and dispose of it at the end. Two
 * tests pass the first host's content root to a second host to check what it reads back at start.
 * The first test uses AppProcess.Start instead, so its client sees the state before any admin
 * password exists. PostForm fetches each form page before posting it, to get the antiforgery token
 * that the Razor forms require.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BravoTo.Core.Tests;
using BravoTo.Module.Configuration;
using BravoTo.Module.Configuration.Models;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;

namespace BravoTo.WebHost.Tests
{
    public class WebHostTests
    {
        // Licence flags of a line without extra licences, as the device reports them in its digest user name.
        private const string NoExtraLicences = "O75.L00.N02.V00.W00";
        /// <summary>
        /// Call-audio query for account 1 of device Desk1, shared by two tests. The public-URL test
        /// expects 200 from it even though that test never adds a device named Desk1.
        /// </summary>
        private const string CallAudioInfo = "/api/callaudioinfo?encVersion=1&deviceName=Desk1&accountIndex=1";

        [Fact]
        public async Task FirstStart_SendsEveryPageToInitialSetup_UntilTheAdminPasswordIsSet_ThenTheApiAnswersAndTheAdminLogsIn()
        {
            // Nothing is configured before the requests below, so every path, including the Web
            // API, is expected to redirect to initial setup.
            using var run = await AppProcess.Start();

            foreach (var path in new[] { "/", "/Configuration/Pbx", "/api/info?encVersion=1" })
            {
                var response = await run.Client.GetAsync(path);
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                // Location is compared as its original string, so the redirect must be exactly
                // this relative path, with no scheme or host.
                Assert.Equal("/Identity/Account/InitialSetup", response.Headers.Location.OriginalString);
            }

            // Setting the password through the form ends the first-start state, and every later
            // request in this test relies on that order.
            var setup = await PostForm(run.Client, "/Identity/Account/InitialSetup", new()
            {
                ["Input.NewPassword"] = HostRun.AdminPassword,
                ["Input.ConfirmPassword"] = HostRun.AdminPassword
            });
            // Success is expected as a redirect away from the setup form.
            Assert.Equal(HttpStatusCode.Redirect, setup.StatusCode);

            // The Web API answers from now on, with the versions and the feature switches.
            var info = JObject.Parse(await HostRun.GetApi(run.Client, "/api/info?encVersion=1"));
            Assert.Equal("1.000.000.000", (string)info["Version"]);
            Assert.Equal("1.0.0", (string)info["PbxVersion"]);
            // All three feature switches must be true, and the single assertion does not say which
            // one failed.
            Assert.True((bool)info["TeamsEnabled"] && (bool)info["WebRtcEnabled"] && (bool)info["WhatsAppEnabled"]);

            // A page behind login now leads to the login page instead.
            var protectedPage = await run.Client.GetAsync("/Identity/Account/Manage");
            Assert.Equal(HttpStatusCode.Redirect, protectedPage.StatusCode);
            // AbsolutePath compares only the path, so any query string on the login redirect, such
            // as a return URL, does not affect the check.
            Assert.Equal("/Identity/Account/Login", protectedPage.Headers.Location.AbsolutePath);

            // A successful login is expected to answer with a redirect and to set the ASP.NET Core
            // Identity application cookie.
            var login = await PostForm(run.Client, "/Identity/Account/Login", new()
            {
                ["Input.UserName"] = "admin",
                ["Input.Password"] = HostRun.AdminPassword
            });
            Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
            // All Set-Cookie values are joined, so the check finds the application cookie wherever
            // it appears among them.
            Assert.Contains(".AspNetCore.Identity.Application=", string.Join(";", login.Headers.GetValues("Set-Cookie")));

            // A failed login is expected to re-render the login page with 200 and the error text,
            // not to redirect.
            var wrongPassword = await PostForm(run.Client, "/Identity/Account/Login", new()
            {
                ["Input.UserName"] = "admin",
                ["Input.Password"] = "Wrong-Passw0rd!"
            });
            Assert.Equal(HttpStatusCode.OK, wrongPassword.StatusCode);
            Assert.Contains("Invalid login attempt.", await wrongPassword.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PbxSettings_LandInConfigJson_StartThePbx_AndANewHostLoadsThemBack()
        {
            // A free UDP port is picked first. After the settings are written, the host itself is
            // expected to hold that port.
            int port = HostRun.FreeUdpPort();
            string contentRoot;
            // The block disposes of the first host before the second one starts on the same
            // content root, so the second start can only get its PBX settings from what the first
            // host wrote.
            await using (var run = await HostRun.Start())
            {
                contentRoot = run.ContentRoot;
                // writeToConfig: true is what makes these settings appear in config.json, which
                // the next lines read directly from disk.
                await run.Configuration.SetPbxSettings(new PbxSettingsModel { Ip = "127.0.0.1", Port = port }, writeToConfig: true);

                // The PBX settings sit under Config.Pbx in the JSON file.
                var stored = JObject.Parse(File.ReadAllText(Path.Combine(contentRoot, "config.json")))["Config"]["Pbx"];
                Assert.Equal("127.0.0.1", (string)stored["Ip"]);
                Assert.Equal(port, (int)stored["Port"]);
                Assert.Equal(port, run.CollaborationServer.GetPbxSettings().Port);
                // Binding the same loopback UDP port must fail. That shows the host is already
                // listening on the new port, with no restart after the settings change.
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, port)));
            }

            // This second host gets the same content root, so the PBX IP and port must come back
            // from config.json alone.
            await using var second = await HostRun.Start(contentRoot);
            Assert.Equal("127.0.0.1", second.CollaborationServer.GetPbxSettings().Ip);
            Assert.Equal(port, second.CollaborationServer.GetPbxSettings().Port);
        }

        [Fact]
        public async Task AddedHybridDevice_IsAllowedToRegister_AnUnknownOneIsNot()
        {
            await using var run = await HostRun.Start();
            // The endpoint uses the same free port that is written into the PBX settings on the
            // next line, so the device lines register with the host's PBX listener.
            var pbx = new IPEndPoint(IPAddress.Loopback, HostRun.FreeUdpPort());
            await run.Configuration.SetPbxSettings(new PbxSettingsModel { Ip = "127.0.0.1", Port = pbx.Port }, writeToConfig: true);
            // Only Desk1 is added as a hybrid device. Desk2 stays unknown, and that is the one
            // difference the two registrations below test.
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = "Desk1", DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });

            // Both lines get the same password, so the device name is the only difference between
            // the accepted and the refused registration.
            string password = EncryptionService.DecryptString(string.Empty) + "1";
            using var known = new DeviceLine(pbx, "Desk1", 1, 1, password, NoExtraLicences);
            using var unknown = new DeviceLine(pbx, "Desk2", 1, 1, password, NoExtraLicences);
            // Register's result is compared as a SIP status code: 200 for the known device,
            // anything else for the unknown one.
            Assert.Equal(200, await known.Register());
            Assert.NotEqual(200, await unknown.Register());
            Assert.NotNull(await run.Configuration.GetHybridDeviceIdFromDeviceName("Desk1"));
        }

        [Fact]
        public async Task WebApi_RefusesACallOverThePublicUrl_OnlyWhileTheSecuritySettingBlocksIt()
        {
            await using var run = await HostRun.Start();
            // The host name of this public server URL is what the local function below sends as
            // its Host header.
            await run.Services.GetRequiredService<IMcsConfigBase>().SaveWhatsAppConnectionSettings(new CS_WhatsAppConnectionSettings { PublicServerUrl = "https://studio.example.org" });

            // Sends the call-audio request with the public host name as its Host header. The
            // request still goes to the loopback listener, but it looks as if it arrived over the
            // public URL.
            async Task<HttpStatusCode> CallOverPublicUrl()
            {
                var request = new HttpRequestMessage(HttpMethod.Get, CallAudioInfo);
                request.Headers.Host = "studio.example.org";
                return (await run.Client.SendAsync(request)).StatusCode;
            }

            // Before the security setting is turned on, a request with the public host name is
            // answered normally.
            Assert.Equal(HttpStatusCode.OK, await CallOverPublicUrl());
            await run.Configuration.SetSecuritySettings(new SecuritySettingsModel { BlockApiAccessFromPublicUrl = true }, writeToConfig: true);
            // Once blocking is on, the same request gets 401, while the next request, with the
            // client's usual Host header, still gets 200. Only the Host header differs between the
            // two.
            Assert.Equal(HttpStatusCode.Unauthorized, await CallOverPublicUrl());
            Assert.Equal(HttpStatusCode.OK, (await run.Client.GetAsync(CallAudioInfo)).StatusCode);
        }

        [Fact]
        public async Task StudioInfoAndCallAudioInfo_AnswerForAConfiguredDevice()
        {
            await using var run = await HostRun.Start();
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = "Desk1", DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });
            string deviceId = await run.Configuration.GetHybridDeviceIdFromDeviceName("Desk1");
            // The email sender config belongs to studio 1 of the device id read back just above.
            await run.Configuration.SetEmailSenderConfig(deviceId, 1, new EmailSenderConfigModel { EmailAddress = "studio1@example.org", EmailPassword = "secret" });

            var studio = JObject.Parse(await HostRun.GetApi(run.Client, "/api/studioinfo?encVersion=1&deviceName=Desk1&studio=1"));
            // IsConfigured is expected to be true once an address and password are stored. The
            // Teams part is never set here, so it reports false.
            Assert.True((bool)studio["EmailSenderInfo"]["IsConfigured"]);
            Assert.Equal("studio1@example.org", (string)studio["EmailSenderInfo"]["EmailAddress"]);
            Assert.False((bool)studio["MsTeamsInfo"]["IsConfigured"]);
            // The configuration service returns the password in clear, but the next check requires
            // that it never appears as plain text in config.json.
            Assert.Equal("secret", (await run.Configuration.GetEmailSenderConfig(deviceId, 1)).EmailPassword);
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(run.ContentRoot, "config.json")));

            var call = JObject.Parse(await HostRun.GetApi(run.Client, CallAudioInfo));
            Assert.False((bool)call["IsCallActive"]);
            // With no call on the line, Tool is expected to be -1, alongside IsCallActive being
            // false.
            Assert.Equal(-1, (int)call["Tool"]);
        }

        [Fact]
        public async Task WebRtcGuestPage_RendersTheCompiledView_AndTellsAnUnknownLink()
        {
            await using var run = await HostRun.Start();
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = "Desk1", DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });
            string deviceId = await run.Configuration.GetHybridDeviceIdFromDeviceName("Desk1");

            // An id that is no link, and a well-formed link of a studio without hybrid database: both get the
            // view's notice box (no landing page to join from).
            string link = run.Configuration.BuildWebRtcSessionLink("", "link1", deviceId, 1);
            foreach (var path in new[] { "/webrtc?id=not-a-link", link })
            {
                var page = await run.Client.GetAsync(path);
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                string html = await page.Content.ReadAsStringAsync();
                // bg-body-secondary marks the notice box and landing-page marks the join view, so
                // both inputs must render the notice and not the join view.
                Assert.Contains("bg-body-secondary", html);
                Assert.DoesNotContain("landing-page", html);
            }
            // The calendar endpoint takes the same query under /webrtc/ics, and for this link it
            // answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await run.Client.GetAsync(link.Replace("/webrtc?", "/webrtc/ics?"))).StatusCode);
        }

        [Fact]
        public async Task TeamsCallingWebhook_ReachesTheTeamsTool()
        {
            await using var run = await HostRun.Start();
            // Before any Teams settings exist, the webhook answers 200 for an app id that nobody
            // registered.
            Assert.Equal(HttpStatusCode.OK, (await run.Client.PostAsync("/teams/calling/unknown-app", new StringContent("{}"))).StatusCode);

            // SkipLocalServerUrlReachableTest lets these settings be saved even though the server
            // URL cannot be reached from the test.
            await run.Configuration.SetTeamsConnectionSettings(new TeamsConnectionSettingsModel
            {
                ServerUrl = "https://teams.example.org",
                MediaFqdn = "media.example.org",
                InternalMediaPort = 8445,
                PublicMediaPort = 8445,
                SkipLocalServerUrlReachableTest = true
            }, writeToConfig: true);

            // No bot is registered under this app id: the Teams tool's answer comes back as the HTTP response.
            Assert.Equal(HttpStatusCode.NotFound, (await run.Client.PostAsync("/teams/calling/unknown-app", new StringContent("{}"))).StatusCode);
        }

        [Fact]
        public async Task MonitoringService_MailsTheAdministrators_WhenTheSenderSecretIsAboutToExpire()
        {
            // The SMTP server listens on a free local TCP port, and the monitoring sender below is
            // pointed at it.
            using var smtp = SimpleSmtpServer.Start(HostRun.FreeTcpPort());
            string contentRoot;
            await using (var run = await HostRun.Start())
            {
                contentRoot = run.ContentRoot;
                // These settings are stored in the first host's content root, which the second
                // host reuses. The expiry date five days ahead is the condition this test expects
                // the monitoring checks to report.
                await run.Configuration.SetMonitoringSettings(new MonitoringSettingsModel
                {
                    Enabled = true,
                    AdministratorEmails = { "admin@example.org" },
                    EmailSender = new MonitoringEmailSenderModel
                    {
                        EmailAddress = "monitor@example.org",
                        SmtpServerAddress = "127.0.0.1",
                        SmtpServerPort = smtp.Configuration.Port,
                        SendMethod = EmailSendMethod.Smtp,
                        CheckCertificateRevocation = false,
                        ExpirationDate = DateTime.UtcNow.AddDays(5)
                    }
                });
            }

            // The checks run when the service starts with the host.
            var mailReceived = new TaskCompletionSource<SmtpMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before the second host starts, because the checks run at
            // start and the mail could arrive before anything listens for it.
            smtp.MessageReceived += (_, e) => mailReceived.TrySetResult(e.Message);
            await using var second = await HostRun.Start(contentRoot);

            // The wait is capped at twenty seconds, so a missing mail fails the test with a
            // timeout instead of hanging it.
            var mail = await mailReceived.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Contains("admin@example.org", mail.ToAddresses.Select(a => a.Address));
            // The subject is matched only on the phrase about the sender secret, so the rest of
            // the subject may vary.
            Assert.Contains("Email Sender Secret", mail.Subject);
        }

        /// <summary>
        /// Gets the form page, copies its hidden antiforgery token into the fields, then posts the
        /// fields on the same client that made the GET.
        /// </summary>
        private static async Task<HttpResponseMessage> PostForm(HttpClient client, string path, System.Collections.Generic.Dictionary<string, string> fields)
        {
            string page = await (await client.GetAsync(path)).Content.ReadAsStringAsync();
            // The pattern expects the attributes in the order name, type, value. Any other order
            // would not match, and the assertion below would fail naming the path.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            Assert.True(token.Success, $"{path} has no antiforgery token");
            // The caller's dictionary is changed in place: the token field is added or overwritten
            // on each call.
            fields["__RequestVerificationToken"] = token.Groups[1].Value;
            return await client.PostAsync(path, new FormUrlEncodedContent(fields));
        }
    }
}
