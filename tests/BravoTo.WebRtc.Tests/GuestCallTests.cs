/*
 * Guest call tests that drive the WebRtcHub and the hybrid video signaling hub through SignalR
 * clients against a started host. A device line registered on a loopback PBX endpoint answers the
 * calls. StartCallBehindSessionRead calls WebRtcHub.StartCall directly with a session built by
 * Session, so each call starts where JoinCall continues after reading the link. Guest records the
 * first server message of each kind in task completion sources, which the tests await with the
 * shared Timeout. The line must be registered and listed by the collaboration server before a call
 * starts, and the guest connection must be started before its connection id is passed to
 * StartCall.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using BravoTo.Core.Tests;
using BravoTo.Module.Configuration;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Hubs;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Tests;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebRtc.Tests
{
    /// <summary>
    /// A guest's browser call over the WebRtcHub to a line of a hybrid device (the SIP stand-in's user agent on
    /// loopback), and a hybrid PC client on the HybridVideoWebRtcSignalingHub. The link's session row lives in the
    /// hybrid SQL Server database, which is not here: the calls begin behind that read, with the session it returns.
    /// </summary>
    public class GuestCallTests
    {
        internal const string Device = "Desk1";
        private const string NoExtraLicences = "O75.L00.N02.V00.W00";
        /// <summary>
        /// Every wait in these tests and in LinkTests is capped by this value, so a missing message
        /// fails the test after fifteen seconds instead of hanging it.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Minimal audio-only SDP that the guest sends as the browser's answer to the server's
        /// offer. It has one m=audio section, matching the audio offer checked in the test.
        /// </summary>
        private const string BrowserAnswer =
            "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=rtpmap:111 opus/48000/2\r\na=sendrecv\r\n";

        /// <summary>
        /// Minimal video-only SDP that the PC client sends as its offer. The server's answer to it
        /// is expected to contain m=video.
        /// </summary>
        private const string PcOffer =
            "v=0\r\no=- 2 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=rtpmap:96 VP8/90000\r\na=sendrecv\r\n";

        [Fact]
        public async Task GuestCall_OverTheHub_RingsTheLine_ConnectsWithTheBrowsersAnswer_AndTheGuestsHangUpEndsIt()
        {
            await using var run = await HostRun.Start();
            using var line = await ConfigureDeviceWithLine(run);
            var guest = new Guest(run);
            // Disposal runs in reverse order of declaration, so the hub connection closes before
            // the line and before the host run.
            await using var _ = guest.Connection;
            await guest.Connection.StartAsync();

            // The connection id ties the call to this guest, so the hub context sends the call's
            // messages to this client.
            string callId = await StartCallBehindSessionRead(run, guest.Connection.ConnectionId, Session("link1"));

            Assert.False(string.IsNullOrEmpty(callId));
            // The From header of the INVITE that reaches the line must carry the guest's full name
            // from the session.
            Assert.Contains("Jane Guest", (await line.Invite.Task.WaitAsync(Timeout)).Header.From.ToString());
            await guest.CallCreated.Task.WaitAsync(Timeout);
            var offer = await guest.Description.Task.WaitAsync(Timeout);
            Assert.Equal("offer", offer.GetProperty("type").GetString());
            Assert.Contains("m=audio", offer.GetProperty("sdp").GetString());

            // The browser's answer and one ICE candidate complete the exchange, and Connected is
            // awaited only after both have been sent.
            await guest.Connection.InvokeAsync("SetDescription", "answer", BrowserAnswer);
            await guest.Connection.InvokeAsync("AddIceCandidate", new { candidate = "candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host", sdpMid = "0", sdpMLineIndex = 0 });
            await guest.Connected.Task.WaitAsync(Timeout);
            // OnAirStateChanged is expected to report false for a newly connected call.
            Assert.False(await guest.OnAir.Task.WaitAsync(Timeout));
            Assert.True(run.CollaborationServer.CollaborationTools.IsCallActive(Device, 1));

            await guest.Connection.InvokeAsync("EndCall");
            // The guest's EndCall must reach the line as a hang-up, after which the collaboration
            // tools no longer report a call on account 1.
            Assert.True(await line.HungUp.Task.WaitAsync(Timeout));
            Assert.False(run.CollaborationServer.CollaborationTools.IsCallActive(Device, 1));
        }

        [Fact]
        public async Task GuestCall_WithoutAFreeLine_HangsUpWithNoPbxClientAvailable()
        {
            await using var run = await HostRun.Start();
            // Only the device and WebRTC are configured here, with no PBX and no registered line,
            // so no PBX client is free for the call.
            await ConfigureWebRtc(run);
            var guest = new Guest(run);
            await using var _ = guest.Connection;
            await guest.Connection.StartAsync();

            string callId = await StartCallBehindSessionRead(run, guest.Connection.ConnectionId, Session("link1"));

            // StartCall returns null instead of a call id when it cannot place the call.
            Assert.Null(callId);
            Assert.Equal(6, await guest.HangUp.Task.WaitAsync(Timeout)); // WebRtcHangUpReason.NoPbxClientAvailable
            // The failed call must leave no connection recorded for link1 in the connection
            // manager.
            Assert.False(run.Services.GetRequiredService<WebRtcConnectionManager>().AnyConnectionWithlink("link1"));
        }

        [Fact]
        public async Task HybridPcClient_AnnouncesTheLineOfACall_AnswersItsVideoOffer_AndReservesTheReturnStream()
        {
            await using var run = await HostRun.Start();
            using var line = await ConfigureDeviceWithLine(run);
            var guest = new Guest(run);
            await using var _ = guest.Connection;
            await guest.Connection.StartAsync();
            // The guest call is connected before the PC client announces its lines, so there is an
            // active call on the line for Start to announce.
            await StartCallBehindSessionRead(run, guest.Connection.ConnectionId, Session("link1"));
            await guest.Description.Task.WaitAsync(Timeout);
            await guest.Connection.InvokeAsync("SetDescription", "answer", BrowserAnswer);
            await guest.Connected.Task.WaitAsync(Timeout);

            // The PC client is a second SignalR client, on a different hub of the same host.
            await using var pc = new HubConnectionBuilder().WithUrl(new Uri(run.Client.BaseAddress, "/hybridVideoWebRtcSignalingHub")).Build();
            var started = NewTcs<short>();
            var description = NewTcs<JsonElement>();
            var reserved = NewTcs<short>();
            pc.On<short>("Start", l => started.TrySetResult(l));
            pc.On<short, JsonElement>("Description", (l, d) => description.TrySetResult(d));
            pc.On<short>("VideoRxStreamReserved", l => reserved.TrySetResult(l));
            await pc.StartAsync();

            await pc.InvokeAsync("SetClientName", "Studio PC");
            await pc.InvokeAsync("UpdateLines", new short[] { 0 }, 1, Device);

            Assert.Equal(0, await started.Task.WaitAsync(Timeout));
            await pc.InvokeAsync("SetDescription", (short)0, "offer", PcOffer);
            await pc.InvokeAsync("SetIceCandidate", (short)0, new { candidate = "candidate:1 1 udp 2122260223 127.0.0.1 50002 typ host", sdpMid = "0", sdpMLineIndex = 0 });
            var answer = await description.Task.WaitAsync(Timeout);
            Assert.Equal("answer", answer.GetProperty("type").GetString());
            Assert.Contains("m=video", answer.GetProperty("sdp").GetString());
            var manager = run.Services.GetRequiredService<WebHost.Services.VideoStreaming.HybridVideoWebRtcManager>();
            // Assert.Single also requires that exactly one PC client is known to the manager.
            var client = Assert.Single(manager.GetClients());
            Assert.Equal(("Studio PC", Device), (client.ClientName, client.DeviceName));
            Assert.Equal(new short[] { 0 }, client.RegisteredLines);
            Assert.True(manager.ClientHasConnectionOnLine(pc.ConnectionId, 0));

            await pc.InvokeAsync("ReserveVideoStream", (short)0);
            Assert.Equal(0, await reserved.Task.WaitAsync(Timeout));
            Assert.True(manager.IsVideoRxStreamReserved(pc.ConnectionId, Device, 1));
        }

        /// <summary>What the WebRtcHub does for JoinCall once it has read the link's session.</summary>
        private static async Task<string> StartCallBehindSessionRead(HostRun run, string connectionId, WebRtcSessionInfo session)
        {
            // Gets the connection manager and this connection's client proxy from the host's
            // services, then passes default client settings and a fixed browser string to the
            // hub's call start.
            return await WebRtcHub.StartCall(run.CollaborationServer, run.Services.GetRequiredService<WebRtcConnectionManager>(), connectionId,
                run.Services.GetRequiredService<IHubContext<WebRtcHub>>().Clients.Client(connectionId), session, new WebRtcClientSettingsInfo(), "test browser");
        }

        /// <summary>
        /// Builds the session that JoinCall would read for a link: studio 1 of Desk1, account index
        /// 1, and the guest name that the INVITE check looks for.
        /// </summary>
        internal static WebRtcSessionInfo Session(string id)
        {
            return new WebRtcSessionInfo
            {
                Id = id,
                Label = "Morning show",
                FullName = "Jane Guest",
                Device = new HybridStudioInfo { Name = Device, Studio = 1 },
                AccountIndices = new[] { 1 }
            };
        }

        internal static async Task ConfigureWebRtc(HostRun run)
        {
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = Device, DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });
            // The base URL is the test client's address without its trailing slash, so links built
            // from it point at this host.
            await run.Configuration.SetWebRtcSettings(new WebRtcSettingsModel { BaseUrl = run.Client.BaseAddress.ToString().TrimEnd('/') }, writeToConfig: true);
        }

        private static async Task<DeviceLine> ConfigureDeviceWithLine(HostRun run)
        {
            var pbx = new IPEndPoint(IPAddress.Loopback, HostRun.FreeUdpPort());
            await run.Configuration.SetPbxSettings(new PbxSettingsModel { Ip = "127.0.0.1", Port = pbx.Port }, writeToConfig: true);
            await ConfigureWebRtc(run);
            // Account 1 on studio 1, with the password built the same way as in WebHostTests.
            var line = new DeviceLine(pbx, Device, 1, 1, EncryptionService.DecryptString(string.Empty) + "1", NoExtraLicences);
            Assert.Equal(200, await line.Register());
            // After a 200 registration, this loop checks every 20 ms, until Timeout, whether the
            // collaboration server lists a registered PBX account. If none appears, the loop just
            // ends, and the call steps fail later.
            var deadline = DateTime.UtcNow + Timeout;
            while (!run.CollaborationServer.GetRegisteredPbxAccounts().Any() && DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }
            return line;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting test code from running inline on the
        /// thread that sets the result, such as a SignalR receive callback.
        /// </summary>
        internal static TaskCompletionSource<T> NewTcs<T>() => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>The guest page's SignalR connection, recording what the server sends it.</summary>
        private sealed class Guest
        {
            /// <summary>
            /// Each source keeps the first value of its message kind, because later TrySetResult
            /// calls for the same kind are ignored.
            /// </summary>
            public HubConnection Connection { get; }
            public TaskCompletionSource<bool> CallCreated { get; } = NewTcs<bool>();
            public TaskCompletionSource<JsonElement> Description { get; } = NewTcs<JsonElement>();
            public TaskCompletionSource<bool> Connected { get; } = NewTcs<bool>();
            public TaskCompletionSource<bool> OnAir { get; } = NewTcs<bool>();
            public TaskCompletionSource<int> HangUp { get; } = NewTcs<int>();

            public Guest(HostRun run)
            {
                // The handlers are registered here, before the tests call StartAsync, so no
                // message from the server arrives unhandled.
                Connection = new HubConnectionBuilder().WithUrl(new Uri(run.Client.BaseAddress, "/webRtcHub")).Build();
                Connection.On("CallCreated", () => CallCreated.TrySetResult(true));
                Connection.On<JsonElement>("Description", d => Description.TrySetResult(d));
                Connection.On("Connected", () => Connected.TrySetResult(true));
                Connection.On<bool>("OnAirStateChanged", s => OnAir.TrySetResult(s));
                Connection.On<int>("HangUp", r => HangUp.TrySetResult(r));
            }
        }
    }
}
