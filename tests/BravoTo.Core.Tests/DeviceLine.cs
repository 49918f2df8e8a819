/*
 * Simulates one SIP line of a hybrid device over UDP loopback for tests. The constructor binds a
 * channel on a free port and hooks up two paths. Incoming requests go to OnRequestReceived, which
 * answers each INVITE busy, with a fixed SDP, or through the user agent, and then completes
 * Invite. The user agent's hang-up event completes HungUp. Register sends a hand-built REGISTER
 * and repeats it with a digest answer after a 401, and Call dials out through the same user agent.
 * SendAudio needs a call answered on the user-agent path first, because only that path sets _call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BravoTo.Module.GarvidexTHPbx.Constants;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace BravoTo.Core.Tests
{
    /// <summary>
    /// One line of a hybrid device, played by the SIP stand-in's transport and user agent on
    /// loopback: it registers with digest authentication (licence flags in the digest user name,
    /// as the device sends them), rings and answers the calls the server places on it, or answers
    /// them busy, and dials out as a studio does.
    /// </summary>
    internal sealed class DeviceLine : IDisposable
    {
        private readonly SIPTransport _transport;
        private readonly SIPUDPChannel _channel;
        private readonly SIPUserAgent _userAgent;
        private readonly IPEndPoint _pbx;
        private readonly string _user;
        private readonly string _password;
        private readonly string _licenceFlags;

        /// <summary>
        /// Completed with the first INVITE received, whatever answer follows; later INVITEs leave
        /// it unchanged because TrySetResult ignores them. Continuations run asynchronously, so
        /// test code awaiting it does not run inline on the SIP receive path.
        /// </summary>
        public TaskCompletionSource<SIPRequest> Invite { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set by the user agent's hang-up handler added in the constructor; once completed it
        /// stays completed.
        /// </summary>
        public TaskCompletionSource<bool> HungUp { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Checked before AnswerSdp, so a busy line answers 486 even when AnswerSdp is also set.
        /// </summary>
        public bool Busy { get; set; }
        /// <summary>The studios of the device's NDI extension licence, sent with the REGISTER when set.</summary>
        public string NdiExtensionStudios { get; set; }
        /// <summary>
        /// RTP session of the last INVITE answered through the user agent; it is null until then,
        /// and SendAudio dereferences it.
        /// </summary>
        private RTPSession _call;
        /// <summary>When set, the line answers 200 OK with this SDP whatever the offer, as a device with fixed formats does.</summary>
        public string AnswerSdp { get; set; }

        public DeviceLine(IPEndPoint pbx, string deviceName, int accountIndex, int studio, string password, string licenceFlags)
        {
            _pbx = pbx;
            // Example: device "Hybrid", account 1 and studio 2 give "Hybrid_Li1_St2", which is
            // used in From, To, Contact and the REGISTER Call-ID.
            _user = $"{deviceName}_Li{accountIndex}_St{studio}";
            _password = password;
            _licenceFlags = licenceFlags;
            _transport = new SIPTransport();
            // Port 0 lets the system choose a free port; BuildRegister reads the real one from
            // ListeningEndPoint for Via and Contact.
            _channel = new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 0));
            _transport.AddSIPChannel(_channel);
            _userAgent = new SIPUserAgent(_transport, null);
            _userAgent.OnCallHungup += _ => HungUp.TrySetResult(true);
            // Requests reach OnRequestReceived directly from the transport, which is how each
            // INVITE gets its busy, fixed-SDP or normal answer.
            _transport.SIPTransportRequestReceived += OnRequestReceived;
        }

        public void Dispose()
        {
            _transport.Shutdown();
        }

        /// <summary>Returns the status code of the final response to the authenticated REGISTER.</summary>
        public async Task<int> Register()
        {
            // The first REGISTER carries no credentials and CSeq 1. A 401 supplies the challenge
            // for the second, which keeps the Call-ID and raises CSeq to 2.
            var response = await _transport.SendRequestAndWaitAsync(_pbx, BuildRegister(null, 1));
            if (response?.StatusCode == 401)
            {
                var challenge = response.Header.AuthenticationHeaders.Find(h => h.IsChallenge).SIPDigest;
                response = await _transport.SendRequestAndWaitAsync(_pbx, BuildRegister(challenge, 2));
            }
            // Any other final status is returned as it is, and no response at all yields 0.
            return response?.StatusCode ?? 0;
        }

        /// <summary>Dials a number on the given callout path; true once the server answers the call.</summary>
        public Task<bool> Call(string number, int studio, string calloutPath)
        {
            var descriptor = new SIPCallDescriptor(null, null, $"sip:{number}@{_pbx}", $"<sip:{_user}@{_pbx.Address}>",
                null, null, new List<string> { "CalloutPath: " + calloutPath, "Studio: " + studio }, null, SIPCallDirection.Out,
                SDP.SDP_MIME_CONTENTTYPE, null, null);
            return _userAgent.InitiateCallAsync(descriptor, NewRtpSession());
        }

        public void HangUp()
        {
            _userAgent.Hangup();
        }

        /// <summary>Sends a packet of the answered call's audio; the device tells its line state in the SSRC.</summary>
        public void SendAudio(uint ssrc)
        {
            // The SSRC is set on the local track before sending, so the packet carries the given
            // value; the payload is 1920 zero bytes with a duration of 960 timestamp units.
            _call.AudioStream.LocalTrack.Ssrc = ssrc;
            _call.SendAudio(960, new byte[1920]);
        }

        private static RTPSession NewRtpSession()
        {
            // Each call gets its own session, with one send-and-receive audio track offering only
            // the PCM 48 kHz format.
            var rtpSession = new RTPSession(false, false, false);
            var formats = new List<SDPAudioVideoMediaFormat> { new SDPAudioVideoMediaFormat(PelvoNiaConstants.Pcm48kHzFormat) };
            rtpSession.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false, formats, MediaStreamStatusEnum.SendRecv));
            return rtpSession;
        }

        private SIPRequest BuildRegister(SIPAuthorisationDigest challenge, int cseq)
        {
            // The endpoint actually bound, not port 0.
            var local = _channel.ListeningEndPoint;
            // The same URI text goes into the request line and into HA2, so the digest matches the
            // request the server sees.
            string uri = $"sip:{_pbx.Address}:{_pbx.Port}";
            var sb = new StringBuilder();
            sb.Append($"REGISTER {uri} SIP/2.0\r\n");
            // A new branch per request, with the z9hG4bK prefix SIP requires, makes the two
            // REGISTERs separate transactions.
            sb.Append($"Via: SIP/2.0/UDP {local.Address}:{local.Port};branch=z9hG4bK{Guid.NewGuid():N}\r\n");
            sb.Append($"From: <sip:{_user}@{_pbx.Address}>;tag={Guid.NewGuid():N}\r\n");
            sb.Append($"To: <sip:{_user}@{_pbx.Address}>\r\n");
            // Fixed per user, so the authenticated retry continues the same registration.
            sb.Append($"Call-ID: {_user}-register\r\n");
            sb.Append($"CSeq: {cseq} REGISTER\r\n");
            sb.Append($"Contact: <sip:{_user}@{local.Address}:{local.Port}>;expires=120\r\n");
            sb.Append("Expires: 120\r\n");
            if (NdiExtensionStudios != null)
            {
                sb.Append($"NdiExtensionStudios: {NdiExtensionStudios}\r\n");
            }
            if (challenge != null)
            {
                string cnonce = Guid.NewGuid().ToString("N");
                // The digest user name is the licence-flag string, not the SIP user, so the server
                // must hash with the same flags. HA1 = MD5(flags:realm:password) and HA2 =
                // MD5(REGISTER:uri).
                string ha1 = Md5($"{_licenceFlags}:{challenge.Realm}:{_password}");
                string ha2 = Md5($"REGISTER:{uri}");
                // With qop, the nonce count stays at 00000001 because each challenge is answered
                // once, and a new cnonce is mixed in. Without qop, the shorter form
                // MD5(HA1:nonce:HA2) is used.
                string response = challenge.Qop != null
                    ? Md5($"{ha1}:{challenge.Nonce}:00000001:{cnonce}:{challenge.Qop}:{ha2}")
                    : Md5($"{ha1}:{challenge.Nonce}:{ha2}");
                string qop = challenge.Qop != null ? $",qop={challenge.Qop},nc=00000001,cnonce=\"{cnonce}\"" : "";
                sb.Append($"Authorization: Digest username=\"{_licenceFlags}\",realm=\"{challenge.Realm}\",nonce=\"{challenge.Nonce}\",uri=\"{uri}\",response=\"{response}\",algorithm=MD5{qop}\r\n");
            }
            // The empty line ends the headers, and parsing the text yields a SIPRequest the
            // transport can send.
            sb.Append("Content-Length: 0\r\n\r\n");
            return SIPRequest.ParseSIPRequest(sb.ToString());
        }

        private async Task OnRequestReceived(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
        {
            if (request.Method == SIPMethodsEnum.INVITE)
            {
                if (Busy)
                {
                    // The busy path also completes Invite, so a test can inspect the request it
                    // refused.
                    Invite.TrySetResult(request);
                    await _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null));
                    return;
                }
                if (AnswerSdp != null)
                {
                    Invite.TrySetResult(request);
                    // The 200 OK with the given body is built directly, bypassing the user agent,
                    // so no RTP session is created and _call keeps its previous value.
                    var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                    ok.Header.ContentType = SDP.SDP_MIME_CONTENTTYPE;
                    ok.Body = AnswerSdp;
                    await _transport.SendResponseAsync(ok);
                    return;
                }
                // Invite completes only after the call is accepted, and _call is set before Answer
                // sends the 200 OK with that session's SDP.
                var uas = _userAgent.AcceptCall(request);
                Invite.TrySetResult(request);
                _call = NewRtpSession();
                await _userAgent.Answer(uas, _call);
            }
        }

        private static string Md5(string value)
        {
            // Lower-case hex, the form that digest hashes take.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }
    }
}
