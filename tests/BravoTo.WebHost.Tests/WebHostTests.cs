using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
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

        [Fact]
        public async Task FirstStart_SendsEveryPageToInitialSetup_UntilTheAdminPasswordIsSet_ThenTheAdminLogsIn()
        {
            await using var run = await HostRun.Start(completeFirstRun: false);

            foreach (var path in new[] { "/", "/Configuration/Pbx", "/api/info?encVersion=1" })
            {
                var response = await run.Client.GetAsync(path);
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/Identity/Account/InitialSetup", response.Headers.Location.OriginalString);
            }

            var setup = await PostForm(run, "/Identity/Account/InitialSetup", new()
            {
                ["Input.NewPassword"] = HostRun.AdminPassword,
                ["Input.ConfirmPassword"] = HostRun.AdminPassword
            });
            Assert.Equal(HttpStatusCode.Redirect, setup.StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await run.Client.GetAsync("/")).StatusCode); // now to the login page
            Assert.StartsWith("/Identity/Account/Login", (await run.Client.GetAsync("/")).Headers.Location.AbsolutePath);

            var login = await PostForm(run, "/Identity/Account/Login", new()
            {
                ["Input.Email"] = "admin",
                ["Input.Password"] = HostRun.AdminPassword
            });
            Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
            Assert.Contains(".AspNetCore.Identity.Application", string.Join(";", login.Headers.GetValues("Set-Cookie")));
        }

        [Fact]
        public async Task PbxSettings_LandInConfigJson_StartThePbx_AndANewHostLoadsThemBack()
        {
            int port = HostRun.FreeUdpPort();
            string contentRoot;
            await using (var run = await HostRun.Start())
            {
                contentRoot = run.ContentRoot;
                await run.Configuration.SetPbxSettings(new PbxSettingsModel { Ip = "127.0.0.1", Port = port }, writeToConfig: true);

                var stored = JObject.Parse(File.ReadAllText(Path.Combine(contentRoot, "config.json")))["Config"]["Pbx"];
                Assert.Equal("127.0.0.1", (string)stored["Ip"]);
                Assert.Equal(port, (int)stored["Port"]);
                Assert.Equal(port, run.CollaborationServer.GetPbxSettings().Port);
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, port)));
            }

            await using var second = await HostRun.Start(contentRoot);
            Assert.Equal("127.0.0.1", second.CollaborationServer.GetPbxSettings().Ip);
            Assert.Equal(port, second.CollaborationServer.GetPbxSettings().Port);
        }

        [Fact]
        public async Task AddedHybridDevice_IsAllowedToRegister_AnUnknownOneIsNot()
        {
            await using var run = await HostRun.Start();
            var pbx = new IPEndPoint(IPAddress.Loopback, HostRun.FreeUdpPort());
            await run.Configuration.SetPbxSettings(new PbxSettingsModel { Ip = "127.0.0.1", Port = pbx.Port }, writeToConfig: true);
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = "Desk1", DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });

            string password = EncryptionService.DecryptString(string.Empty) + "1";
            using var known = new DeviceLine(pbx, "Desk1", 1, 1, password, NoExtraLicences);
            using var unknown = new DeviceLine(pbx, "Desk2", 1, 1, password, NoExtraLicences);
            Assert.Equal(200, await known.Register());
            Assert.NotEqual(200, await unknown.Register());
            Assert.NotNull(await run.Configuration.GetHybridDeviceIdFromDeviceName("Desk1"));
        }

        [Fact]
        public async Task ApiInfo_AnswersVersionsAndFeatureFlags()
        {
            await using var run = await HostRun.Start();
            var info = JObject.Parse(await run.GetApi("/api/info?encVersion=1"));
            Assert.Equal("1.0.000.000", (string)info["Version"]);
            Assert.Equal("1.0.0", (string)info["PbxVersion"]);
            Assert.True((bool)info["TeamsEnabled"]);
            Assert.True((bool)info["WebRtcEnabled"]);
            Assert.True((bool)info["WhatsAppEnabled"]);
        }

        [Fact]
        public async Task WebApi_RefusesACallOverThePublicUrl_OnlyWhileTheSecuritySettingBlocksIt()
        {
            await using var run = await HostRun.Start();
            await run.Services.GetRequiredService<IMcsConfigBase>().SaveWhatsAppConnectionSettings(new CS_WhatsAppConnectionSettings { PublicServerUrl = "https://studio.example.org" });

            async Task<HttpStatusCode> CallOverPublicUrl()
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/info?encVersion=1");
                request.Headers.Host = "studio.example.org";
                return (await run.Client.SendAsync(request)).StatusCode;
            }

            Assert.Equal(HttpStatusCode.OK, await CallOverPublicUrl());
            await run.Configuration.SetSecuritySettings(new SecuritySettingsModel { BlockApiAccessFromPublicUrl = true }, writeToConfig: true);
            Assert.Equal(HttpStatusCode.Unauthorized, await CallOverPublicUrl());
            Assert.Equal(HttpStatusCode.OK, (await run.Client.GetAsync("/api/info?encVersion=1")).StatusCode);
        }

        [Fact]
        public async Task StudioInfoAndCallAudioInfo_AnswerForAConfiguredDevice()
        {
            await using var run = await HostRun.Start();
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = "Desk1", DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });
            string deviceId = await run.Configuration.GetHybridDeviceIdFromDeviceName("Desk1");
            await run.Configuration.SetEmailSenderConfig(deviceId, 1, new EmailSenderConfigModel { EmailAddress = "studio1@example.org", EmailPassword = "secret" });

            var studio = JObject.Parse(await run.GetApi("/api/studioinfo?encVersion=1&deviceName=Desk1&studio=1"));
            Assert.True((bool)studio["EmailSenderInfo"]["IsConfigured"]);
            Assert.Equal("studio1@example.org", (string)studio["EmailSenderInfo"]["EmailAddress"]);
            Assert.False((bool)studio["MsTeamsInfo"]["IsConfigured"]);
            Assert.Equal("secret", (await run.Configuration.GetEmailSenderConfig(deviceId, 1)).EmailPassword);
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(run.ContentRoot, "config.json")));

            var call = JObject.Parse(await run.GetApi("/api/callaudioinfo?encVersion=1&deviceName=Desk1&accountIndex=1"));
            Assert.False((bool)call["IsCallActive"]);
            Assert.Equal(-1, (int)call["Tool"]);
        }

        [Fact]
        public async Task TeamsCallingWebhook_ReachesTheTeamsTool()
        {
            await using var run = await HostRun.Start();
            Assert.Equal(HttpStatusCode.OK, (await run.Client.PostAsync("/teams/calling/unknown-app", new StringContent("{}"))).StatusCode);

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
            using var smtp = SimpleSmtpServer.Start(HostRun.FreeTcpPort());
            string contentRoot;
            await using (var run = await HostRun.Start())
            {
                contentRoot = run.ContentRoot;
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
            smtp.MessageReceived += (_, e) => mailReceived.TrySetResult(e.Message);
            await using var second = await HostRun.Start(contentRoot);

            var mail = await mailReceived.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Contains("admin@example.org", mail.ToAddresses.Select(a => a.Address));
            Assert.Contains("Email Sender Secret", mail.Subject);
        }

        private static async Task<HttpResponseMessage> PostForm(HostRun run, string path, System.Collections.Generic.Dictionary<string, string> fields)
        {
            string page = await (await run.Client.GetAsync(path)).Content.ReadAsStringAsync();
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            Assert.True(token.Success, $"{path} has no antiforgery token");
            fields["__RequestVerificationToken"] = token.Groups[1].Value;
            return await run.Client.PostAsync(path, new FormUrlEncodedContent(fields));
        }
    }
}
