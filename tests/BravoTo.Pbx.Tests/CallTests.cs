/*
 * End-to-end call tests that run a registered line of the test PBX against a SIPSorcery user agent
 * acting as the hybrid device. Each test registers the line through PbxTestBed and wires
 * TaskCompletionSources to the line's events or to the device's SIP and RTP callbacks. It then
 * drives one side and awaits the other with PbxTestBed.Timeout, so a missing event fails the test
 * instead of hanging it. The cases are: an outgoing call the device answers, with audio both ways
 * and a BYE; an incoming INVITE the line answers while a second INVITE is refused busy; and an
 * incoming call the line drops while it still rings.
 */
using System.Net;
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.PelvoNia.Models;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace BravoTo.Pbx.Tests
{
    public class CallTests
    {
        /// <summary>
        /// Builds a device-side RTP session whose single audio track offers only the given formats,
        /// so SDP negotiation with the PBX can only settle on one of them.
        /// </summary>
        private static RTPSession DeviceRtpSession(params AudioFormat[] formats)
        {
            var session = new RTPSession(false, false, false);
            session.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false, formats.Select(f => new SDPAudioVideoMediaFormat(f)).ToList()));
            return session;
        }

        [Fact]
        public async Task PbxCall_IsAnsweredByLine_CarriesAudioBothWays_AndEndsOnBye()
        {
            using var bed = new PbxTestBed();
            var line = await bed.RegisterLine("Studio1_1_1", "secret1");

            // The hybrid device line: answers the INVITE with the one format it has.
            var device = new SIPUserAgent(bed.DeviceTransport, null);
            var deviceRtp = DeviceRtpSession(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA));
            // RunContinuationsAsynchronously keeps awaiting test code from running inline on the
            // transport thread that completes the source; the same holds for every source below.
            var invite = new TaskCompletionSource<SIPRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The INVITE is stored before Answer is called, so once the line reports the call
            // answered the invite task is already complete and can be awaited below without a
            // timeout.
            bed.DeviceTransport.SIPTransportRequestReceived += async (local, remote, request) =>
            {
                if (request.Method == SIPMethodsEnum.INVITE)
                {
                    invite.TrySetResult(request);
                    await device.Answer(device.AcceptCall(request), deviceRtp);
                }
            };
            var deviceReceived = new TaskCompletionSource<RTPPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            deviceRtp.OnRtpPacketReceived += (ep, media, packet) => deviceReceived.TrySetResult(packet);

            var answered = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pbxReceived = new TaskCompletionSource<RTPPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            var streamingInfo = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ended = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each handler keeps only the first event; TrySetResult ignores later ones, so a
            // stream of RTP packets completes the source once without throwing.
            line.CallAnsweredByRemote += id => answered.TrySetResult(id);
            line.AudioReceived += (id, packet) => pbxReceived.TrySetResult(packet);
            line.AudioStreamingInfoUpdated += id => streamingInfo.TrySetResult(id);
            line.CallEnded += id => ended.TrySetResult(id);

            // Set before CreateCall so the mode reaches both the CallinPath header of the INVITE
            // and the low four bits of the SSRC on outgoing RTP, which are checked below.
            line.SetConnectionMode(PbxConnectionMode.WebRtc);
            await line.CreateCall("Guest", "4930123", 1, PelvoNiaConstants.SupportedAudioFormats);

            Assert.Equal(line.Id, await answered.Task.WaitAsync(PbxTestBed.Timeout));
            var request = await invite.Task;
            Assert.Contains("CallinPath: webrtc", request.Header.UnknownHeaders);
            Assert.Equal("Guest", request.Header.From.Name);
            // The PBX offers all supported formats but the device offers only PCMA, so the
            // negotiated format is PCMA, RTP payload type 8.
            Assert.Equal(8, line.GetUsedAudioFormat().ToAudioFormat().FormatID);
            // While a call is up the line reports itself unavailable; it turns available again
            // after the BYE at the end.
            Assert.False(line.IsAvailable);

            // PBX -> line: the SSRC carries the connection mode.
            var toDevice = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            line.SendAudio(toDevice, 160);
            var atDevice = await deviceReceived.Task.WaitAsync(PbxTestBed.Timeout);
            Assert.Equal(toDevice, atDevice.Payload);
            Assert.Equal(8, atDevice.Header.PayloadType);
            // Masking with 0x0F keeps the low four bits, where the mode's numeric value has to
            // appear; the upper SSRC bits are not checked.
            Assert.Equal((uint)PbxConnectionMode.WebRtc, atDevice.Header.SyncSource & 0x0F);

            // Line -> PBX: the SSRC carries the line's on-air state.
            deviceRtp.AudioStream.LocalTrack.Ssrc = ((uint)LineAudioStatus.OnAir << 8) | 0x11;
            var toPbx = new byte[] { 9, 8, 7, 6 };
            // 160 RTP timestamp units is one 20 ms frame at PCMA's 8 kHz clock.
            deviceRtp.SendAudio(160, toPbx);
            var atPbx = await pbxReceived.Task.WaitAsync(PbxTestBed.Timeout);
            Assert.Equal(toPbx, atPbx.Payload);
            await streamingInfo.Task.WaitAsync(PbxTestBed.Timeout);
            Assert.Equal(LineAudioStatus.OnAir, line.AudioStreamingInfo.AudioStatus);
            Assert.Equal(0x11, line.AudioStreamingInfo.AudioStatusValue);

            // Hangup sends a BYE from the device; the line has to raise CallEnded with its own id
            // and become available again.
            device.Hangup();
            Assert.Equal(line.Id, await ended.Task.WaitAsync(PbxTestBed.Timeout));
            Assert.True(line.IsAvailable);
        }

        [Fact]
        public async Task LineInvite_RaisesIncomingCallWithCalloutPath_AndIsAnswered()
        {
            using var bed = new PbxTestBed();
            // The extra header gives the line studios 1 and 2, so the Studio: 2 header of the
            // INVITE below names one of the line's studios.
            var line = await bed.RegisterLine("Studio1_3_1", "secret3", "StudioList: 1,2\r\n");
            var incoming = new TaskCompletionSource<(Guid Id, string Number, int Studio, SIPCallOutPathEnum Path)>(TaskCreationOptions.RunContinuationsAsynchronously);
            line.IncomingCall += (id, number, studio, path) => incoming.TrySetResult((id, number, studio, path));

            var device = new SIPUserAgent(bed.DeviceTransport, null);
            // The request URI's user part 491701234 is expected back as the caller number, the
            // From URI names the registered line account, and the custom headers select the
            // WhatsApp callout path and studio 2.
            var descriptor = new SIPCallDescriptor(null, null, $"sip:491701234@{bed.PbxEndPoint}", $"<sip:Studio1_3_1@{bed.PbxEndPoint.Address}>",
                null, null, new List<string> { "CalloutPath: whatsapp", "Studio: 2" }, null, SIPCallDirection.Out, SDP.SDP_MIME_CONTENTTYPE, null, null);
            // The task completes true once the call is answered and false when it ends with a
            // final error response.
            var call = device.InitiateCallAsync(descriptor, DeviceRtpSession(PelvoNiaConstants.Pcm48kHzFormat));

            var received = await incoming.Task.WaitAsync(PbxTestBed.Timeout);
            Assert.Equal((line.Id, "491701234", 2, SIPCallOutPathEnum.WhatsApp), received);
            // CurrentStudio follows the Studio header of the INVITE rather than the line's default
            // studio 1.
            Assert.Equal(2, line.CurrentStudio);

            // The line answers with the one 48 kHz PCM format the device offered, so that format
            // must be the one in use afterwards.
            await line.AnswerCall(new[] { PelvoNiaConstants.Pcm48kHzFormat });
            Assert.True(await call.WaitAsync(PbxTestBed.Timeout));
            Assert.Equal(118, line.GetUsedAudioFormat().ToAudioFormat().FormatID);

            // A second call while the first is up is refused busy; the call in progress stays.
            var second = new SIPUserAgent(bed.DeviceTransport, null);
            var busy = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            second.ClientCallFailed += (uac, error, response) => busy.TrySetResult(response);
            // Same descriptor, so the second INVITE targets the same line while the first call is
            // still up; its response is expected to be 486 Busy Here.
            _ = second.InitiateCallAsync(descriptor, DeviceRtpSession(PelvoNiaConstants.Pcm48kHzFormat));
            Assert.Equal(SIPResponseStatusCodesEnum.BusyHere, (await busy.Task.WaitAsync(PbxTestBed.Timeout)).Status);
            Assert.False(line.IsAvailable);
        }

        [Fact]
        public async Task LineInvite_DroppedWhileRinging_GetsAFinalResponse()
        {
            using var bed = new PbxTestBed();
            var line = await bed.RegisterLine("Studio1_4_1", "secret4");
            var incoming = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            line.IncomingCall += (id, number, studio, path) => incoming.TrySetResult(true);

            var device = new SIPUserAgent(bed.DeviceTransport, null);
            var descriptor = new SIPCallDescriptor(null, null, $"sip:491701234@{bed.PbxEndPoint}", $"<sip:Studio1_4_1@{bed.PbxEndPoint.Address}>",
                null, null, new List<string> { "CalloutPath: whatsapp" }, null, SIPCallDirection.Out, SDP.SDP_MIME_CONTENTTYPE, null, null);
            var call = device.InitiateCallAsync(descriptor, DeviceRtpSession(PelvoNiaConstants.Pcm48kHzFormat));
            await incoming.Task.WaitAsync(PbxTestBed.Timeout);

            // The call the line placed failed further on (e.g. at the WhatsApp API).
            line.DropCall();
            Assert.False(await call.WaitAsync(PbxTestBed.Timeout));
            Assert.True(line.IsAvailable);
        }
    }
}
