/*
 * Runs a CollaborationServer end to end for xUnit. Each test builds the server with account name
 * and password patterns, points its PBX side at a free loopback UDP port, and registers DeviceLine
 * objects against that port. It then drives the WebRTC, WhatsApp, NDI, connection quality and
 * Teams tools through CollaborationTools. A device must be added with AddHybridDevice before its
 * lines register, because lines of unknown devices get 500. Tests wait on TaskCompletionSource
 * objects completed by server events, and every wait or poll is bounded by Timeout. Lines made
 * through NewLine are kept so Dispose can release them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Services.RemoteQuality;
using Serilog;
using SIPSorcery.Net;

namespace BravoTo.Core.Tests
{
    /// <summary>
    /// Drives the server as the web host creates it, with the PBX on loopback and device lines
    /// played by the SIP stand-in.
    /// </summary>
    public sealed class CollaborationServerTests : IDisposable
    {
        /// <summary>
        /// Every DeviceLine is created with this name and every device is added under it, so server
        /// events and listings are expected to report it back.
        /// </summary>
        private const string Device = "Desk1";
        /// <summary>
        /// NewLine builds each line's password as this prefix plus the account index, for example
        /// "test-line-2", which is the same text the server's "test-line-{AccountIndex}" pattern
        /// gives, so digest registration succeeds.
        /// </summary>
        private const string PasswordPrefix = "test-line-";
        // Licence flags a device reports in its digest user name: lines without and with a video
        // licence, and lines whose tool flags name WebRTC, Teams or WhatsApp only.
        private const string NoVideo = "O75.L00.N02.V00.W00";
        /// <summary>
        /// Differs from NoVideo only in the V field, V01 instead of V00.
        /// </summary>
        private const string OneVideo = "O75.L00.N02.V01.W00";
        /// <summary>
        /// These three share one prefix and differ only in the final T field: T01, T02 and T04.
        /// </summary>
        private const string WebRtcOnly = "O75.L00.N02.V00.W00.X00.T01";
        private const string TeamsOnly = "O75.L00.N02.V00.W00.X00.T02";
        private const string WhatsAppOnly = "O75.L00.N02.V00.W00.X00.T04";
        /// <summary>
        /// Bounds every event wait and polling loop, so a broken path fails the test instead of
        /// hanging it; Dispose also uses it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly CollaborationServer _server;
        private readonly IPEndPoint _pbxEndPoint;
        /// <summary>
        /// Holds every line made by NewLine, so Dispose releases them even when a test fails
        /// partway.
        /// </summary>
        private readonly List<DeviceLine> _lines = new List<DeviceLine>();

        /// <summary>
        /// xUnit creates a new instance for each test, so server, PBX port and lines are never
        /// shared between tests.
        /// </summary>
        public CollaborationServerTests()
        {
            var settings = new AccountDefaultSettings
            {
                UserNamePattern = "{DeviceName}_Li{AccountIndex}_St{Studio}",
                PasswordPattern = PasswordPrefix + "{AccountIndex}"
            };
            // A logger configured with no sinks, so server logging goes nowhere.
            _server = new CollaborationServer(settings, new LoggerConfiguration().CreateLogger());
            // The server's PBX side is set to this loopback port, and every DeviceLine sends its
            // registrations there.
            _pbxEndPoint = new IPEndPoint(IPAddress.Loopback, GetFreeUdpPort());
            _server.SetPbxSettings(new PbxSettings { Ip = _pbxEndPoint.Address.ToString(), Port = _pbxEndPoint.Port });
        }

        public void Dispose()
        {
            // Task.Wait with a TimeSpan returns false after Timeout rather than throwing, so
            // disposal of the server and the lines goes on even if the tools are slow to stop.
            _server.CollaborationTools.DisposeAsync().AsTask().Wait(Timeout);
            _server.Dispose();
            foreach (var line in _lines)
            {
                line.Dispose();
            }
        }

        /// <summary>
        /// Checks both paths a registration takes: the PbxAccountRegistered event and the
        /// GetRegisteredPbxAccounts listing, which should include studio 1.
        /// </summary>
        [Fact]
        public async Task AddedDevice_LineRegisters_AndIsListed()
        {
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // the thread that raises the server event.
            var registered = new TaskCompletionSource<AccountInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.PbxAccountRegistered += a => registered.TrySetResult(a);
            _server.AddHybridDevice(new HybridDeviceConfig { DeviceName = Device });

            Assert.Equal(200, await NewLine(1, NoVideo).Register());

            var account = await registered.Task.WaitAsync(Timeout);
            Assert.Equal(Device, account.DeviceName);
            Assert.Equal(1, account.AccountIndex);
            var listed = Assert.Single(_server.GetRegisteredPbxAccounts());
            Assert.Equal(Device, listed.DeviceName);
            Assert.Contains(1, listed.Studios);
        }

        /// <summary>
        /// Only "OtherDesk" is known, so the Desk1 line's REGISTER gets 500 and nothing is listed.
        /// </summary>
        [Fact]
        public async Task DeviceNotAdded_IsRefused()
        {
            _server.AddHybridDevice(new HybridDeviceConfig { DeviceName = "OtherDesk" });

            Assert.Equal(500, await NewLine(1, NoVideo).Register());
            Assert.Empty(_server.GetRegisteredPbxAccounts());
        }

        [Fact]
        public async Task WebRtcGuestCall_IsPlacedOnTheLine_ConnectsAndEnds()
        {
            var line = await AddDeviceWithLine(1, NoVideo);
            var webRtc = await CreateWebRtc();
            var offer = new TaskCompletionSource<(string, RTCSessionDescriptionInit)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var established = new TaskCompletionSource<CollaborationServerCallUpdatedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var removed = new TaskCompletionSource<CollaborationServerCallRemovedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.CollaborationTools.WebRtcSessionDescription += (id, d) => offer.TrySetResult((id, d));
            _server.CollaborationTools.CallConnectionEstablished += (tool, e) => established.TrySetResult(e);
            _server.CollaborationTools.CallRemoved += (tool, e) => removed.TrySetResult(e);

            // The returned call id is what the WebRtcSessionDescription event carries, which lets
            // the test match the offer to this call.
            string callId = await webRtc.StartCall(Session(1), new WebRtcClientSettingsInfo());

            var invite = await line.Invite.Task.WaitAsync(Timeout);
            // The INVITE's From header carries the guest's FullName from Session.
            Assert.Contains("Jane Guest", invite.Header.From.ToString());
            var (offerCallId, description) = await offer.Task.WaitAsync(Timeout);
            Assert.Equal(callId, offerCallId);
            Assert.Equal(RTCSdpType.offer, description.type);
            Assert.Contains("m=audio", description.sdp);

            // BrowserAnswer completes the offer and answer exchange; the established event should
            // then name device, studio 1 and account 1.
            await webRtc.SetWebRtcDescription(callId, new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = BrowserAnswer });
            var connected = await established.Task.WaitAsync(Timeout);
            Assert.Equal((Device, 1, 1), (connected.HybridDeviceName, connected.Studio, connected.PbxAccountIndex));

            var call = Assert.Single(_server.CollaborationTools.GetCalls(Device));
            Assert.Equal((CollaborationToolType.WEBRTC, 1, "Jane Guest", "Hamburg"), (call.Tool, call.AccountIndex, call.DisplayName, call.City));

            // Ending from the browser side should send a hang-up to the line and remove the call
            // with reason Normal.
            webRtc.EndCall(callId);
            Assert.True(await line.HungUp.Task.WaitAsync(Timeout));
            var ended = await removed.Task.WaitAsync(Timeout);
            Assert.Equal((Device, 1, CallEndedReason.Normal), (ended.HybridDeviceName, ended.PbxAccountIndex, ended.Reason));
            Assert.Empty(_server.CollaborationTools.GetCalls());
        }

        /// <summary>
        /// The only line is WhatsApp-only, so the WebRTC call should be removed with
        /// NoPbxClientAvailable and no INVITE should reach that line.
        /// </summary>
        [Fact]
        public async Task WebRtcGuestCall_WithoutFreeWebRtcLine_EndsWithNoPbxClientAvailable()
        {
            var whatsAppLine = await AddDeviceWithLine(1, WhatsAppOnly);
            var webRtc = await CreateWebRtc();
            var removed = new TaskCompletionSource<CollaborationServerCallRemovedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.CollaborationTools.CallRemoved += (tool, e) => removed.TrySetResult(e);

            await webRtc.StartCall(Session(1), new WebRtcClientSettingsInfo());

            var ended = await removed.Task.WaitAsync(Timeout);
            Assert.Equal(CallEndedReason.NoPbxClientAvailable, ended.Reason);
            Assert.False(whatsAppLine.Invite.Task.IsCompleted);
            Assert.Empty(_server.CollaborationTools.GetCalls());
        }

        [Fact]
        public async Task WebRtcGuestCall_OnBusyLine_MovesToTheNextFreeLine()
        {
            var busyLine = await AddDeviceWithLine(1, NoVideo);
            busyLine.Busy = true;
            var freeLine = await RegisterLine(2, NoVideo);
            var webRtc = await CreateWebRtc();
            var added = new TaskCompletionSource<CollaborationServerCallUpdatedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.CollaborationTools.CallAdded += (tool, e) => added.TrySetResult(e);
            var session = Session(1);
            session.AccountIndices = new[] { 1, 2 };

            await webRtc.StartCall(session, new WebRtcClientSettingsInfo());

            await busyLine.Invite.Task.WaitAsync(Timeout);
            await freeLine.Invite.Task.WaitAsync(Timeout);
            Assert.Equal(2, (await added.Task.WaitAsync(Timeout)).PbxAccountIndex);
            Assert.Equal(2, Assert.Single(_server.CollaborationTools.GetCalls(Device)).AccountIndex);
        }

        /// <summary>
        /// Connects one call on each line, then toggles NDI output for both; the second argument is
        /// the account index and the third stays 1. Only the V01 line should switch on, and its
        /// call should report IsNdiStreamingActive.
        /// </summary>
        [Fact]
        public async Task NdiOutputOfCall_TurnsOnOnlyWithVideoLicence()
        {
            await AddDeviceWithLine(1, NoVideo);
            await RegisterLine(2, OneVideo);
            var webRtc = await CreateWebRtc();
            await ConnectCall(webRtc, 1);
            await ConnectCall(webRtc, 2);

            _server.CollaborationTools.ToggleNdiStreamingState(Device, 1, 1);
            _server.CollaborationTools.ToggleNdiStreamingState(Device, 2, 1);

            Assert.False(_server.CollaborationTools.GetNdiStreamingState(Device, 1, 1));
            Assert.True(_server.CollaborationTools.GetNdiStreamingState(Device, 2, 1));
            Assert.True(_server.CollaborationTools.GetCalls(Device).Single(c => c.AccountIndex == 2).IsNdiStreamingActive);
        }

        [Fact]
        public async Task StudioNdiFeed_ReachesTheVideoCallOfAnOnAirLineOfItsStudio()
        {
            // Sends frames under the name "Studio Feed", which is then located among the available
            // NDI sources by its name suffix.
            using var feed = new BravoTo.Module.NDI.NDIAdvancedSender("Studio Feed", new LoggerConfiguration().CreateLogger());
            _server.AddHybridDevice(new HybridDeviceConfig { DeviceName = Device });
            // This line reports OneVideo with an extra X01 field and sets NdiExtensionStudios to
            // "1"; the sender config then maps the feed to studio 1 of Desk1.
            var line = NewLine(1, OneVideo + ".X01");
            line.NdiExtensionStudios = "1";
            Assert.Equal(200, await line.Register());
            var source = _server.CollaborationTools.GetAvailableNdiSources().Single(s => s.Name.EndsWith("(Studio Feed)"));
            _server.CollaborationTools.SetNdiSenderConfig(new NdiConfig { DeviceName = Device, Studio = 1, NdiSourceName = source.Name, NdiSourceUrl = source.Url });
            var webRtc = await CreateWebRtc();
            await ConnectCall(webRtc, 1, videoSupport: true);

            // The line is on air (line state 3 in SSRC bits 8-9); the feed sends 4x2 I420 frames.
            var pixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(12);
            try
            {
                var deadline = DateTime.UtcNow + Timeout;
                // Keeps sending audio and frames every 40 ms until the WebRTC side reports at
                // least one video packet sent or Timeout runs out; 3 << 8 is 768.
                while (webRtc.GetMediaStatistics().VideoStatistics.PacketsSent == 0 && DateTime.UtcNow < deadline)
                {
                    line.SendAudio(3 << 8);
                    feed.SendI420Frame(new BravoTo.Module.Ndi.Models.NdiRawVideoBuffer { Width = 4, Height = 2, Stride = 4, Data = pixels });
                    await Task.Delay(40);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pixels);
            }
            Assert.True(webRtc.GetMediaStatistics().VideoStatistics.PacketsSent > 0);
        }

        [Fact]
        public async Task VideoLicencePool_GivesNoMoreThanTheDeviceCount()
        {
            await AddDeviceWithLine(1, OneVideo);
            await RegisterLine(2, OneVideo);

            _server.CollaborationTools.ToggleNdiStreamingState(Device, 1, 1);
            _server.CollaborationTools.ToggleNdiStreamingState(Device, 2, 1);

            Assert.True(_server.CollaborationTools.GetNdiStreamingState(Device, 1, 1));
            Assert.False(_server.CollaborationTools.GetNdiStreamingState(Device, 2, 1));
        }

        [Fact]
        public async Task WhatsAppIncomingCall_GoesToFreeWhatsAppLine()
        {
            var webRtcLine = await AddDeviceWithLine(1, WebRtcOnly);
            var whatsAppLine = await RegisterLine(2, WhatsAppOnly);
            await _server.CollaborationTools.CreateWhatsApp(WebRtcSettings());
            Assert.True(_server.CollaborationTools.TryGetWhatsApp(out var whatsApp));
            var added = new TaskCompletionSource<CollaborationServerCallUpdatedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The filter keeps CallAdded events from other tools from completing this wait.
            _server.CollaborationTools.CallAdded += (tool, e) => { if (tool == CollaborationToolType.WHATSAPP) added.TrySetResult(e); };

            // Arguments are call id, caller number, caller name, device, 1 and the caller's SDP
            // offer; the call should be accepted.
            Assert.True(await whatsApp.HandleIncomingCall("wa-call-1", "4915100000000", "Max Caller", Device, 1, BrowserOffer));

            var invite = await whatsAppLine.Invite.Task.WaitAsync(Timeout);
            Assert.Contains("Max Caller", invite.Header.From.ToString());
            var call = await added.Task.WaitAsync(Timeout);
            Assert.Equal((Device, 2), (call.HybridDeviceName, call.PbxAccountIndex));
            Assert.False(webRtcLine.Invite.Task.IsCompleted);
        }

        [Fact]
        public async Task WhatsAppIncomingCall_LineAnswersWithoutACommonFormat_MovesToTheNextLine()
        {
            var firstLine = await AddDeviceWithLine(1, WhatsAppOnly);
            firstLine.AnswerSdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 6000 RTP/AVP 8\r\na=rtpmap:8 PCMA/8000\r\n";
            var nextLine = await RegisterLine(2, WhatsAppOnly);
            await _server.CollaborationTools.CreateWhatsApp(WebRtcSettings());
            Assert.True(_server.CollaborationTools.TryGetWhatsApp(out var whatsApp));

            Assert.True(await whatsApp.HandleIncomingCall("wa-call-2", "4915100000000", "Max Caller", Device, 1, BrowserOffer));

            await firstLine.Invite.Task.WaitAsync(Timeout);
            await nextLine.Invite.Task.WaitAsync(Timeout);
            Assert.Equal(2, Assert.Single(_server.CollaborationTools.GetCalls(Device)).AccountIndex);
        }

        [Fact]
        public async Task ConnectionQuality_MeasuredLossAndJitter_GiveTheRatingOfTheThresholdsOnTheLine()
        {
            await AddDeviceWithLine(1, NoVideo);
            var candidate = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.CollaborationTools.WebRtcIceCandidate += (id, c) => candidate.TrySetResult(c.candidate);
            await ConnectCall(await CreateWebRtc(), 1);
            Assert.True(_server.CollaborationTools.Pbx.TryGetClientByAccountIndex(Device, 1, out var line));

            // 10% loss is bad by the default thresholds (5%) and acceptable by these.
            var thresholds = new ConnectionQualityThresholds { AcceptableLossPercent = 2, BadLossPercent = 25, JitterLimitMs = 50, MeasurementIntervalSec = 1 };
            _server.CollaborationTools.SetConnectionQualitySettings(new ConnectionQualitySettings { Enabled = true, WebRtc = thresholds });
            // 10% loss lies between 2% and 25%, giving Acceptable with PacketLossLowRate, and 100
            // ms timestamp swings exceed the 50 ms jitter limit, giving HighJitter.
            var expected = (byte)((byte)RemoteQualityRating.Acceptable | (byte)(RemoteQualityFlags.PacketLossLowRate | RemoteQualityFlags.HighJitter));

            // The browser's opus RTP to the call's host candidate, every 20 ms: every tenth packet
            // is missing and every other one is stamped 100 ms later than it is sent.
            var address = (await candidate.Task.WaitAsync(Timeout)).Split(' ');
            using var browser = new UdpClient();
            browser.Connect(address[4], int.Parse(address[5]));
            // 172 bytes are a 12-byte RTP header plus 160 payload bytes; 0x80 marks RTP version 2
            // with no padding, extension or CSRCs, and 111 is the opus payload type from
            // BrowserAnswer. The SSRC bytes stay zero.
            var packet = new byte[172];
            packet[0] = 0x80;
            packet[1] = 111;
            var deadline = DateTime.UtcNow + Timeout;
            for (int seq = 0; line.GetRemoteQuality() != expected && DateTime.UtcNow < deadline; seq++)
            {
                // Skipping sequence numbers 9, 19, 29 and so on leaves out one packet in ten,
                // which is 10% loss.
                if (seq % 10 != 9)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)seq);
                    // 960 ticks at 48 kHz are 20 ms, matching the send interval; odd packets add
                    // 4800 ticks, which is 100 ms. For example, seq 3 gets 2880 + 4800 = 7680.
                    BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), (uint)(seq * 960 + seq % 2 * 4800));
                    browser.Send(packet, packet.Length);
                }
                await Task.Delay(20);
            }
            Assert.Equal(expected, line.GetRemoteQuality());
        }

        [Fact]
        public async Task TeamsBotRegistration_TakesTheTeamsLinesOfItsStudio()
        {
            await _server.CollaborationTools.CreateMicrosoftTeams(new TeamsRoutes { CallRequestRoute = "/teams/calling/{id}" });
            Assert.True(_server.CollaborationTools.TryGetMicrosoftTeams(out var teams));
            var settings = new TeamsBotRegistrationSettings
            {
                RegistrationId = Guid.NewGuid(),
                Name = "Studio bot",
                TeamsUserMail = "studio@example.com",
                BotSettings = new TeamsBotSettings { AppId = "app-1", TenantId = "tenant-1", AppSecret = "secret-1" },
                DeviceSpec = new HybridStudioInfo { Name = Device, Type = HybridDeviceType.MAGIC_TH2_PLUS, Studio = 1 }
            };
            Assert.True((await teams.AddOrUpdateBotRegistration(settings)).Success);

            await AddDeviceWithLine(1, WebRtcOnly);
            await RegisterLine(2, TeamsOnly);

            var info = teams.GetBotRegistrationInfo(settings.RegistrationId);
            Assert.Equal(new[] { false, true }, info.RegisteredAccounts);
            Assert.Equal(TeamsBotRegistrationConnectState.DISCONNECTED, info.ConnectState);
            Assert.Equal(2, Assert.Single(teams.GetAccounts(Device, 1)).AccountIndex);
        }

        private const string BrowserAnswer =
            "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=rtpmap:111 opus/48000/2\r\na=sendrecv\r\n";

        /// <summary>
        /// Same media as BrowserAnswer; only the o= session id differs.
        /// </summary>
        private const string BrowserOffer =
            "v=0\r\no=- 2 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=rtpmap:111 opus/48000/2\r\na=sendrecv\r\n";

        /// <summary>
        /// Runs the offer and answer steps for one account and returns once that account's call is
        /// established. Both handlers are removed in finally, so repeated calls in one test do not
        /// leave earlier handlers attached.
        /// </summary>
        private async Task ConnectCall(BravoTo.Module.Core.CollaborationTools.CollaborationToolWebRtc webRtc, int accountIndex, bool videoSupport = false)
        {
            var offer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var established = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, RTCSessionDescriptionInit> onOffer = (id, d) => offer.TrySetResult(id);
            // Filtered by account index, so another call being established in the same test cannot
            // complete this wait.
            Action<CollaborationToolType, CollaborationServerCallUpdatedEventArgs> onEstablished = (tool, e) => { if (e.PbxAccountIndex == accountIndex) established.TrySetResult(true); };
            _server.CollaborationTools.WebRtcSessionDescription += onOffer;
            _server.CollaborationTools.CallConnectionEstablished += onEstablished;
            try
            {
                var session = Session(accountIndex);
                // Gives each call its own session id; Session alone always uses "link1".
                session.Id = "link" + accountIndex;
                session.VideoSupport = videoSupport;
                string callId = await webRtc.StartCall(session, new WebRtcClientSettingsInfo());
                Assert.Equal(callId, await offer.Task.WaitAsync(Timeout));
                await webRtc.SetWebRtcDescription(callId, new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = BrowserAnswer });
                await established.Task.WaitAsync(Timeout);
            }
            finally
            {
                _server.CollaborationTools.WebRtcSessionDescription -= onOffer;
                _server.CollaborationTools.CallConnectionEstablished -= onEstablished;
            }
        }

        /// <summary>
        /// Creates the WebRTC tool, fetches it back, and applies the same settings to it again with
        /// SetSettings.
        /// </summary>
        private async Task<BravoTo.Module.Core.CollaborationTools.CollaborationToolWebRtc> CreateWebRtc()
        {
            await _server.CollaborationTools.CreateWebRtc(WebRtcSettings());
            Assert.True(_server.CollaborationTools.TryGetWebRtc(out var webRtc));
            webRtc.SetSettings(WebRtcSettings());
            return webRtc;
        }

        private static WebRtcSettings WebRtcSettings()
        {
            // Loopback public URL on port 5000 and default RTP port settings.
            return new WebRtcSettings { PublicUrl = "http://127.0.0.1:5000", RtpPortSettings = new WebRtcRtpPortSettings() };
        }

        private static WebRtcSessionInfo Session(int accountIndex)
        {
            // Studio 1 of Desk1 with a single allowed account; the name and city show up in the
            // INVITE and in the call listing.
            return new WebRtcSessionInfo
            {
                Id = "link1",
                Label = "guest",
                FullName = "Jane Guest",
                City = "Hamburg",
                Device = new HybridStudioInfo { Name = Device, Studio = 1 },
                AccountIndices = new[] { accountIndex }
            };
        }

        /// <summary>
        /// Adds Desk1 each time it is called, so tests call it once and use RegisterLine for
        /// further lines.
        /// </summary>
        private Task<DeviceLine> AddDeviceWithLine(int accountIndex, string licenceFlags)
        {
            _server.AddHybridDevice(new HybridDeviceConfig { DeviceName = Device });
            return RegisterLine(accountIndex, licenceFlags);
        }

        /// <summary>The 200 OK goes out just before the line is added, so this waits for the listing.</summary>
        private async Task<DeviceLine> RegisterLine(int accountIndex, string licenceFlags)
        {
            // Polls every 20 ms up to Timeout and returns either way; a line that never appears
            // makes later assertions fail. The check matches on account index only.
            var line = NewLine(accountIndex, licenceFlags);
            Assert.Equal(200, await line.Register());
            var deadline = DateTime.UtcNow + Timeout;
            while (!_server.GetRegisteredPbxAccounts().Any(a => a.AccountIndex == accountIndex) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }
            return line;
        }

        private DeviceLine NewLine(int accountIndex, string licenceFlags)
        {
            // Every line is created with 1 as its fourth argument, and the first test expects
            // studio 1 in the listing.
            var line = new DeviceLine(_pbxEndPoint, Device, accountIndex, 1, PasswordPrefix + accountIndex, licenceFlags);
            _lines.Add(line);
            return line;
        }

        private static int GetFreeUdpPort()
        {
            // Binding to port 0 makes the OS choose a port; disposing the client frees it again so
            // the server can use it.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }
    }
}
