/*
 * Tests of the session links: the create-link API and the guest page it opens, the Razor guest
 * view rendered for each link state, the invitation mail with its QR code and calendar attachment,
 * and the invitation-change notices. The notices pass between studio hub clients, the host and an
 * HTTP listener at the invitation tool URL. Most tests start a host, configure WebRTC through
 * GuestCallTests.ConfigureWebRtc, and use Desk1 studio 1 from the shared constants. Where a
 * session's data is needed, the tests build it in memory. RenderGuestPage renders the view from a
 * hand-built model, and the invitation test builds the mail with InvitationManagerEmailBuilder
 * before sending it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Models.ViewModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Tests;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using static BravoTo.WebRtc.Tests.GuestCallTests;

namespace BravoTo.WebRtc.Tests
{
    /// <summary>
    /// The links of the main server: the link the Web API creates, the guest page it opens, the invitation mail
    /// with QR code and calendar file, and the change notices exchanged with the invitation tool (014).
    /// </summary>
    public class LinkTests
    {
        [Fact]
        public async Task CreatedLink_OpensTheGuestPage_WhichShowsLinkNotFound_AndInvitesNobody_WithoutTheHybridDatabase()
        {
            await using var run = await HostRun.Start();
            await ConfigureWebRtc(run);

            // The API returns the link as a JSON string, so it is deserialized rather than used as
            // the raw body.
            string link = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(
                await HostRun.GetApi(run.Client, $"/api/webrtc/createlink?encVersion=1&id=link1&deviceName={Device}&studio=1"));
            // The link must be the configured base URL, which is the test client's address,
            // followed by webrtc?id=.
            Assert.StartsWith(run.Client.BaseAddress + "webrtc?id=", link);
            // The id is the URL-decoded value after id=. It must decrypt back to the link id,
            // device id and studio that were passed to the API.
            string id = WebUtility.UrlDecode(link.Substring(link.IndexOf("id=") + 3));
            Assert.True(run.Services.GetRequiredService<IWebRtcLinkEncryptionService>().TryDecryptLinkId(id, out string linkId, out string deviceId, out int studio));
            Assert.Equal(("link1", await run.Configuration.GetHybridDeviceIdFromDeviceName(Device), 1), (linkId, deviceId, studio));

            // Both the created link and an id that is no link must render the not-found heading,
            // together with the guest page script.
            foreach (string url in new[] { link, "/webrtc?id=not-a-link" })
            {
                string page = await run.Client.GetStringAsync(url);
                Assert.Contains("<h2>Link not found</h2>", page);
                Assert.Contains("/js/webrtc.js", page);
            }
            var german = new HttpRequestMessage(HttpMethod.Get, link);
            // An Accept-Language of de-DE must switch the same page to its German text.
            german.Headers.AcceptLanguage.ParseAdd("de-DE");
            Assert.Contains("<h2>Link nicht gefunden</h2>", await (await run.Client.SendAsync(german)).Content.ReadAsStringAsync());
            // The calendar variant of the created link answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await run.Client.GetAsync(link.Replace("/webrtc?", "/webrtc/ics?"))).StatusCode);
            // Without the session row there is nobody to invite.
            Assert.Equal(HttpStatusCode.BadRequest, (await run.Client.PostAsync($"/api/webrtc/sendinvitation?encVersion=1&id=link1&deviceName={Device}&studio=1", null)).StatusCode);
        }

        [Theory]
        [InlineData("used", "<h2>Link already used</h2>")]
        [InlineData("outside", "<h2>Link not valid now</h2>")]
        [InlineData("session", "id=\"BtnJoin\" onclick=\"joinCall()\"")]
        public async Task GuestPage_ShowsEachStateOfItsLink(string state, string expected)
        {
            await using var run = await HostRun.Start();
            // Start and expiry are two hours apart. Only the outside-validity case prints the
            // start, as a date.
            var session = new WebRtcSessionModel
            {
                Label = "Morning show",
                FullName = "Jane Guest",
                StartUtc = new DateTime(2027, 1, 5, 9, 0, 0, DateTimeKind.Utc),
                ExpirationUtc = new DateTime(2027, 1, 5, 11, 0, 0, DateTimeKind.Utc),
                VideoSupport = true,
                ActivateDualChannelAudio = true,
                DualChannelAudioChannel1Label = "Program",
                DualChannelAudioChannel2Label = "Backstage",
                TalkbackChannel = 2,
                TalkbackLabel = "Talk 2"
            };
            // The two flags come from the theory's state. With neither flag set, the page must
            // show the join button instead of a notice.
            var model = new WebRtcViewModel
            {
                ClientSettings = new WebRtcClientSettingsModel { Name = "Radio One", BackgroundColor = "#102030", ShowAgc = true },
                SessionInfo = session,
                LinkAlreadyUsed = state == "used",
                IsOutsideValidity = state == "outside"
            };

            // Renders the view directly with this model, without going through the controller that
            // builds the model for /webrtc.
            string page = await RenderGuestPage(run, model);

            Assert.Contains(expected, page);
            Assert.Contains("<title>Radio One</title>", page);
            if (state == "outside")
            {
                // The expected date is converted to local time and formatted with the en-US short
                // date pattern, the culture RenderGuestPage sets. Building it the same way keeps
                // the check valid in any time zone.
                Assert.Contains("<strong>" + session.StartUtc.Value.ToLocalTime().ToString("d", CultureInfo.GetCultureInfo("en-US")), page);
            }
            if (state == "session")
            {
                // The data attributes reflect VideoSupport and the talkback setting of the
                // session, rendered as True.
                Assert.Contains("data-enablevideo=\"True\" data-talkbackstaticenabled=\"True\"", page);
                Assert.Contains("Hello Jane Guest", page);
                Assert.Contains("Backstage", page);
                Assert.Contains("Talk 2", page);
                // ShowAgc in the client settings is what adds the UseAGC control.
                Assert.Contains("id=\"UseAGC\"", page);
                Assert.Contains("background-color: #102030", page);
            }
        }

        [Fact]
        public async Task Invitation_IsMailedOverSmtp_WithLinkQrCodeAndTheCalendarFileOfItsValidity()
        {
            using var smtp = SimpleSmtpServer.Start(HostRun.FreeTcpPort());
            var mailReceived = NewTcs<SmtpMessage>();
            // The handler is attached before the host starts, and only the first received mail is
            // kept.
            smtp.MessageReceived += (_, e) => mailReceived.TrySetResult(e.Message);
            await using var run = await HostRun.Start();
            await ConfigureWebRtc(run);
            string deviceId = await run.Configuration.GetHybridDeviceIdFromDeviceName(Device);
            Assert.True(run.CollaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc));
            // The data file holds a single English fallback template, whose placeholders for
            // label, name, link and QR code the builder fills in.
            string dataFile = Path.Combine(run.ContentRoot, "webrtc-invitation-data.json");
            File.WriteAllText(dataFile, "{\"SavedEmailTemplates\":[{\"isFallback\":true,\"fallbackLang\":\"en\",\"subject\":\"Invitation: {{label}}\","
                + "\"body\":\"<p>Hello {{name}}, please join: {{link}} {{qrcode}}</p>\"}]}");

            // What SendWebRtcInvitation does once it has read the link's session (start and end of its validity).
            var start = new DateTime(2027, 1, 5, 9, 0, 0, DateTimeKind.Utc);
            // The link is built from the configured base URL, the same form of link that the
            // create-link API returns.
            string link = run.Configuration.BuildWebRtcSessionLink(run.Configuration.GetWebRtcSettings().BaseUrl, "link1", deviceId, 1);
            // The builder turns the template and the invitation data into a subject, an HTML body,
            // a QR content id and calendar bytes, and each of these is used below.
            var email = InvitationManagerEmailBuilder.TryBuild(dataFile, deviceId, 1, new InvitationManagerEmailBuilder.InvitationData
            {
                Id = "link1",
                Name = "Jane Guest",
                Label = "Morning show",
                Link = link,
                DeviceName = Device,
                StartUtc = start,
                ExpirationUtc = start.AddHours(2)
            }, Serilog.Log.Logger);
            var sender = new EmailSenderConfig
            {
                SmtpServerAddress = "127.0.0.1",
                SmtpServerPort = smtp.Configuration.Port,
                SenderMail = "studio1@example.org",
                SendMethod = 0, // the invitation sender takes 1 for the Graph API, any other value for SMTP
                CheckCertificateRevocation = false
            };
            // The prepared mail is sent through the invitation sender with the calendar bytes
            // attached. The result's error message is what the assertion shows if sending fails.
            var result = await webRtc.InvitationSender.SendPreparedInvitation(sender, email.Subject, email.BodyHtml, email.QrContentId,
                new WebRtcInvitationInfo { TargetMail = "jane@example.org", Link = link, Label = "Morning show", FirstName = "Jane", LastName = "Guest" },
                icsBytes: email.IcsBytes);

            Assert.True(result.Success, result.ErrorMessage);
            // The raw SMTP data is parsed with MimeKit so that its parts can be checked.
            var mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes((await mailReceived.Task.WaitAsync(Timeout)).Data)));
            Assert.Equal("Invitation: Morning show", mail.Subject);
            Assert.Equal("jane@example.org", mail.To.Mailboxes.Single().Address);
            // The body must contain the link in HTML-encoded form.
            Assert.Contains(WebUtility.HtmlEncode(link), mail.HtmlBody);
            // The QR image must be a part whose content id is the one the builder returned, and
            // the HTML body must refer to it with a cid: URL.
            var qr = mail.BodyParts.OfType<MimePart>().Single(p => p.ContentId == email.QrContentId);
            Assert.StartsWith("image/", qr.ContentType.MimeType);
            Assert.Contains("cid:" + email.QrContentId, mail.HtmlBody);
            // The calendar is attached as invitation.ics. Its content is decoded from its transfer
            // encoding before the text checks.
            var ics = mail.Attachments.OfType<MimePart>().Single(p => p.FileName == "invitation.ics");
            using var icsText = new MemoryStream();
            ics.Content.DecodeTo(icsText);
            string calendar = Encoding.UTF8.GetString(icsText.ToArray());
            // The two-hour validity gives DTSTART and DTEND two hours apart, both written in UTC
            // with the Z suffix.
            Assert.Contains("DTSTART:20270105T090000Z", calendar);
            Assert.Contains("DTEND:20270105T110000Z", calendar);
            Assert.Contains("SUMMARY:Morning show", calendar);
        }

        [Fact]
        public async Task InvitationNotices_ReachTheStudioGroupFromTheTool_AndGoToTheToolFromTheHybridDevice()
        {
            // An HttpListener on a free local port receives what the host sends to the invitation
            // tool URL, once appsettings.json points at it.
            using var tool = new HttpListener();
            int toolPort = HostRun.FreeTcpPort();
            tool.Prefixes.Add($"http://127.0.0.1:{toolPort}/");
            tool.Start();
            // A fresh content root is created first so that its appsettings.json can be edited
            // before the host reads it.
            string contentRoot = HostRun.NewContentRoot();
            string settingsFile = Path.Combine(contentRoot, "appsettings.json");
            var settings = JObject.Parse(File.ReadAllText(settingsFile));
            settings["WebRtcInvitationManager"]["ToolUrl"] = $"http://127.0.0.1:{toolPort}";
            File.WriteAllText(settingsFile, settings.ToString());
            await using var run = await HostRun.Start(contentRoot);

            // Each client joins its own studio's group. Every source keeps only the first notice,
            // so the checks below fail if a notice reaches the other studio's client first.
            var studio1 = await JoinStudio(run, 1);
            var studio2 = await JoinStudio(run, 2);
            await using var c1 = studio1.Connection;
            await using var c2 = studio2.Connection;
            Assert.Equal(HttpStatusCode.OK, (await run.Client.PostAsync($"/api/webrtc/invitationschanged?deviceName={Device}&studio=1", null)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await run.Client.PostAsync($"/api/webrtc/invitationschanged?deviceName={Device}&studio=2", null)).StatusCode);
            Assert.Equal(1, await studio1.Notice.Task.WaitAsync(Timeout));
            Assert.Equal(2, await studio2.Notice.Task.WaitAsync(Timeout));

            // GetContextAsync is started before the POST, and its task completes with the request
            // the host forwards to the tool.
            var forwarded = tool.GetContextAsync();
            Assert.Equal(HttpStatusCode.OK, (await run.Client.PostAsync($"/api/webrtc/invitationschangedbyhybrid?deviceName={Device}&studio=1", null)).StatusCode);
            var request = await forwarded.WaitAsync(Timeout);
            Assert.Equal("POST", request.Request.HttpMethod);
            Assert.Equal("/api/internal/invitations-changed", request.Request.Url.AbsolutePath);
            // The forwarded request must keep the device name and the studio from the hybrid
            // device's call as query values.
            Assert.Equal((Device, "1"), (request.Request.QueryString["deviceName"], request.Request.QueryString["studio"]));
            // Closing the response answers the host's forwarded request.
            request.Response.Close();
        }

        /// <summary>
        /// Connects to the studio hub, registers the notice handler before starting the connection,
        /// then joins the group for the given studio of Desk1.
        /// </summary>
        private static async Task<(HubConnection Connection, TaskCompletionSource<int> Notice)> JoinStudio(HostRun run, int studio)
        {
            var connection = new HubConnectionBuilder().WithUrl(new Uri(run.Client.BaseAddress, "/studioHub")).Build();
            var notice = NewTcs<int>();
            connection.On<int>("OnWebRtcInvitationsChanged", s => notice.TrySetResult(s));
            await connection.StartAsync();
            await connection.InvokeAsync("JoinStudio", Device, studio);
            return (connection, notice);
        }

        /// <summary>Renders the compiled guest page (003 Views/WebRtc/Index) with its layout, as MVC renders it for /webrtc.</summary>
        private static async Task<string> RenderGuestPage(HostRun run, WebRtcViewModel model)
        {
            // The scope supplies the request services that the view and its layout resolve while
            // rendering.
            using var scope = run.Services.CreateScope();
            var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            // The request culture feature and the current thread cultures are both set to en-US,
            // so localized text and dates render in English whatever the machine's culture is.
            http.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(new RequestCulture("en-US"), null));
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            var actionContext = new ActionContext(http, new RouteData(), new ActionDescriptor());
            // GetView looks up the view by its path, with isMainPage true as for the view an
            // action renders.
            var view = scope.ServiceProvider.GetRequiredService<IRazorViewEngine>().GetView(null, "/Views/WebRtc/Index.cshtml", true).View;
            var viewData = new ViewDataDictionary<WebRtcViewModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
            using var writer = new StringWriter();
            // ViewContext requires temp data, which is created here with the host's temp data
            // provider.
            var tempData = new TempDataDictionary(http, scope.ServiceProvider.GetRequiredService<ITempDataProvider>());
            await view.RenderAsync(new ViewContext(actionContext, view, viewData, tempData, writer, new HtmlHelperOptions()));
            return writer.ToString();
        }
    }
}
