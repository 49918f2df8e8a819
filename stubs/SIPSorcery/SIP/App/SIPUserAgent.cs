// Stand-in for the SIP user agent of the SIPSorcery library (not served by NuGet): places a call
// (INVITE with SDP offer, ACK, CANCEL, BYE) and answers one, over the SIPTransport. Written from
// the callers (012 PbxClient).
using System.Net;
using SIPSorcery.Net;

namespace SIPSorcery.SIP
{
    public class SIPCallDescriptor
    {
        public string Username { get; }
        public string Password { get; }
        public string Uri { get; }
        public string From { get; }
        public string To { get; }
        public string RouteSet { get; }
        public List<string> CustomHeaders { get; }
        public string AuthUsername { get; }
        public SIPCallDirection CallDirection { get; }
        public string ContentType { get; }
        public string Content { get; }
        public IPAddress MangleIPAddress { get; }

        public SIPCallDescriptor(string username, string password, string uri, string from, string to, string routeSet,
            List<string> customHeaders, string authUsername, SIPCallDirection callDirection, string contentType, string content, IPAddress mangleIPAddress)
        {
            Username = username;
            Password = password;
            Uri = uri;
            From = from;
            To = to;
            RouteSet = routeSet;
            CustomHeaders = customHeaders ?? new List<string>();
            AuthUsername = authUsername;
            CallDirection = callDirection;
            ContentType = contentType;
            Content = content;
            MangleIPAddress = mangleIPAddress;
        }
    }

    public class SIPDialogue
    {
        public string CallId { get; internal set; }
        public string LocalTag { get; internal set; }
        public string RemoteTag { get; internal set; }
        public SIPURI RemoteTarget { get; internal set; }
        public int CSeq { get; internal set; }
        internal SIPFromHeader LocalUserField { get; set; }
        internal SIPToHeader RemoteUserField { get; set; }
        internal IPEndPoint RemoteEndPoint { get; set; }
    }
}

namespace SIPSorcery.SIP.App
{
    public interface ISIPClientUserAgent
    {
        SIPCallDescriptor CallDescriptor { get; }
    }

    public interface ISIPServerUserAgent
    {
        bool IsInvite { get; }
        bool IsUASAnswered { get; }
        SIPRequest CallRequest { get; }
        void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase);
    }

    internal class SIPClientUserAgent : ISIPClientUserAgent
    {
        public SIPCallDescriptor CallDescriptor { get; set; }
    }

    public class SIPServerUserAgent : ISIPServerUserAgent
    {
        private readonly SIPTransport _transport;
        private readonly SIPUserAgent _owner;

        internal UASInviteTransaction Transaction { get; }
        internal string LocalTag { get; } = NewTag();

        public bool IsInvite => CallRequest.Method == SIPMethodsEnum.INVITE;
        public bool IsUASAnswered { get; internal set; }
        public bool IsCancelled => Transaction.IsCancelled;
        public SIPRequest CallRequest => Transaction.TransactionRequest;

        internal SIPServerUserAgent(SIPUserAgent owner, SIPTransport transport, UASInviteTransaction transaction)
        {
            _owner = owner;
            _transport = transport;
            Transaction = transaction;
        }

        internal SIPResponse GetResponse(SIPResponseStatusCodesEnum status, string reasonPhrase)
        {
            var response = SIPResponse.GetResponse(CallRequest, status, reasonPhrase);
            response.Header.To.ToTag = LocalTag;
            return response;
        }

        public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase)
        {
            if (IsUASAnswered || IsCancelled)
            {
                return;
            }
            IsUASAnswered = false;
            _owner.ServerCallEnded(this);
            _ = _transport.SendResponseAsync(GetResponse(failureStatus, reasonPhrase));
        }

        internal static string NewTag() => Guid.NewGuid().ToString("N").Substring(0, 10);
    }

    /// <summary>
    /// One call at a time, either placed (UAC) or answered (UAS). OnCallHungup is raised once per
    /// established call, whichever side sends the BYE.
    /// </summary>
    public class SIPUserAgent
    {
        private readonly SIPTransport _transport;
        private readonly object _stateLock = new object();
        private SIPServerUserAgent _uas;
        private SIPRequest _pendingInvite;
        private IPEndPoint _pendingDestination;
        private bool _incomingRinging;

        public bool IsCallActive { get; private set; }
        public bool IsCalling { get; private set; }
        public bool IsHangingUp { get; private set; }
        /// <summary>The outgoing call got a ringing response (180 or 183).</summary>
        public bool IsRinging { get; private set; }
        public IMediaSession MediaSession { get; private set; }
        public SIPDialogue Dialogue { get; private set; }

        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallRinging;
        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallAnswered;
        public event Action<ISIPClientUserAgent, string, SIPResponse> ClientCallFailed;
        public event Action<SIPDialogue> OnCallHungup;
        public event Action<ISIPServerUserAgent> ServerCallCancelled;

        /// <summary>
        /// The outboundProxy argument is ignored, unlike SIPSorcery, which routes the call's
        /// requests through the proxy when one is given.
        /// </summary>
        public SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy)
        {
            _transport = transport;
            _transport.SIPTransportRequestReceived += OnRequestReceived;
        }

        public async Task<bool> InitiateCallAsync(SIPCallDescriptor sipCallDescriptor, IMediaSession mediaSession)
        {
            // The cast means only an RTPSession works here; any other IMediaSession throws
            // InvalidCastException, whereas SIPSorcery's user agent works through the
            // IMediaSession interface.
            var rtpSession = (RTPSession)mediaSession;
            var uri = SIPURI.ParseSIPURIRelaxed(sipCallDescriptor.Uri);
            // A URI for which ToIPEndPoint gives null throws here, so the stub places calls only
            // to literal addresses; SIPSorcery resolves SIP host names through DNS instead.
            var destination = uri.ToIPEndPoint() ?? throw new ApplicationException($"Call destination {sipCallDescriptor.Uri} is not an IP address.");
            var uac = new SIPClientUserAgent { CallDescriptor = sipCallDescriptor };

            lock (_stateLock)
            {
                if (IsCallActive || IsCalling || _incomingRinging)
                {
                    throw new ApplicationException("The user agent already has a call.");
                }
                IsCalling = true;
            }

            // The descriptor's RouteSet and MangleIPAddress are never read by this stub, whereas
            // SIPSorcery applies both when it builds the request.
            var invite = new SIPRequest(SIPMethodsEnum.INVITE, uri);
            invite.Header.Vias.Add(_transport.CreateVia(destination));
            invite.Header.From = SIPFromHeader.Parse(sipCallDescriptor.From ?? "<sip:anonymous@anonymous.invalid>");
            invite.Header.From.FromTag ??= SIPServerUserAgent.NewTag();
            invite.Header.To = SIPToHeader.Parse(sipCallDescriptor.To ?? $"<{uri}>");
            invite.Header.CallId = Guid.NewGuid().ToString("N");
            invite.Header.CSeq = 1;
            invite.Header.CSeqMethod = SIPMethodsEnum.INVITE;
            invite.Header.Contact.Add(SIPContactHeaderFor(_transport.GetContactURI(destination)));
            var extra = SIPHeader.Parse(sipCallDescriptor.CustomHeaders);
            invite.Header.GarvidexStudio = extra.GarvidexStudio;
            invite.Header.GarvidexCalloutPath = extra.GarvidexCalloutPath;
            invite.Header.GarvidexStudioList = extra.GarvidexStudioList;
            invite.Header.GarvidexNdiExtensionStudios = extra.GarvidexNdiExtensionStudios;
            invite.Header.UnknownHeaders.AddRange(extra.UnknownHeaders);
            invite.Header.ContentType = sipCallDescriptor.ContentType ?? SDP.SDP_MIME_CONTENTTYPE;
            invite.Body = sipCallDescriptor.Content ?? rtpSession.CreateOffer(_transport.GetLocalAddress(destination));

            _pendingInvite = invite;
            _pendingDestination = destination;

            var response = await _transport.SendRequestAndWaitAsync(destination, invite, provisional =>
            {
                if (provisional.StatusCode == 180 || provisional.StatusCode == 183)
                {
                    IsRinging = true;
                    ClientCallRinging?.Invoke(uac, provisional);
                }
            });

            _pendingInvite = null;
            IsRinging = false;

            if (response == null)
            {
                IsCalling = false;
                rtpSession.Close("timeout");
                ClientCallFailed?.Invoke(uac, "Timeout, no response to INVITE.", null);
                return false;
            }

            // Any final response of 300 or above fails the call, 401 and 407 included. The
            // descriptor's Username, Password and AuthUsername are never used to answer a
            // challenge, unlike SIPSorcery, which resends the INVITE with digest credentials.
            if (response.StatusCode >= 300)
            {
                IsCalling = false;
                await SendAck(invite, response, destination, invite.Header.Vias[0]);
                rtpSession.Close("failed");
                ClientCallFailed?.Invoke(uac, $"{response.StatusCode} {response.ReasonPhrase}", response);
                return false;
            }

            await SendAck(invite, response, destination, _transport.CreateVia(destination));

            Dialogue = new SIPDialogue
            {
                CallId = invite.Header.CallId,
                LocalTag = invite.Header.From.FromTag,
                RemoteTag = response.Header.To.ToTag,
                RemoteTarget = response.Header.Contact.FirstOrDefault()?.ContactURI ?? uri,
                CSeq = invite.Header.CSeq,
                LocalUserField = invite.Header.From,
                RemoteUserField = response.Header.To,
                RemoteEndPoint = response.RemoteSIPEndPoint.GetIPEndPoint()
            };

            if (!rtpSession.SetRemoteDescription(response.Body))
            {
                IsCalling = false;
                IsCallActive = true;
                MediaSession = rtpSession;
                ClientCallFailed?.Invoke(uac, "No common audio format in the SDP answer.", response);
                Hangup();
                return false;
            }

            rtpSession.Start();
            MediaSession = rtpSession;
            IsCallActive = true;
            IsCalling = false;
            ClientCallAnswered?.Invoke(uac, response);
            return true;
        }

        private Task SendAck(SIPRequest invite, SIPResponse response, IPEndPoint destination, SIPViaHeader via)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, response.StatusCode < 300 ? response.Header.Contact.FirstOrDefault()?.ContactURI ?? invite.URI : invite.URI);
            ack.Header.Vias.Add(via);
            ack.Header.From = invite.Header.From;
            ack.Header.To = response.Header.To;
            ack.Header.CallId = invite.Header.CallId;
            ack.Header.CSeq = invite.Header.CSeq;
            ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
            return _transport.SendRequestAsync(response.RemoteSIPEndPoint?.GetIPEndPoint() ?? destination, ack);
        }

        private static SIPContactHeader SIPContactHeaderFor(SIPURI uri)
        {
            return SIPContactHeader.ParseList($"<{uri}>")[0];
        }

        /// <summary>Cancels an outgoing call that has no final response yet.</summary>
        public void Cancel()
        {
            var invite = _pendingInvite;
            if (!IsCalling || invite == null)
            {
                return;
            }
            var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
            cancel.Header.Vias.Add(invite.Header.Vias[0]);
            cancel.Header.From = invite.Header.From;
            cancel.Header.To = invite.Header.To;
            cancel.Header.CallId = invite.Header.CallId;
            cancel.Header.CSeq = invite.Header.CSeq;
            cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
            _ = _transport.SendRequestAndWaitAsync(_pendingDestination, cancel);
        }

        /// <summary>Ends the call: BYE when established, CANCEL while calling, decline while ringing.</summary>
        public void Hangup()
        {
            if (IsCallActive)
            {
                var dialogue = Dialogue;
                IsHangingUp = true;
                var bye = new SIPRequest(SIPMethodsEnum.BYE, dialogue.RemoteTarget);
                bye.Header.Vias.Add(_transport.CreateVia(dialogue.RemoteEndPoint));
                bye.Header.From = SIPFromHeader.Parse(dialogue.LocalUserField.ToString());
                bye.Header.To = SIPToHeader.Parse(dialogue.RemoteUserField.ToString());
                bye.Header.CallId = dialogue.CallId;
                bye.Header.CSeq = ++dialogue.CSeq;
                bye.Header.CSeqMethod = SIPMethodsEnum.BYE;
                _ = _transport.SendRequestAndWaitAsync(dialogue.RemoteEndPoint, bye).ContinueWith(_ => IsHangingUp = false);
                CallEnded(dialogue);
            }
            else if (IsCalling)
            {
                Cancel();
            }
            else if (_incomingRinging)
            {
                _uas?.Reject(SIPResponseStatusCodesEnum.Decline, null);
            }
        }

        /// <summary>Takes an incoming INVITE: answers 180 Ringing and waits for Answer or Reject.</summary>
        public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
        {
            var transaction = new UASInviteTransaction(_transport, inviteRequest, null);
            var uas = new SIPServerUserAgent(this, _transport, transaction);
            transaction.Cancelled += _ =>
            {
                if (ServerCallEnded(uas))
                {
                    ServerCallCancelled?.Invoke(uas);
                }
            };
            lock (_stateLock)
            {
                _uas = uas;
                _incomingRinging = true;
            }
            _ = _transport.SendResponseAsync(uas.GetResponse(SIPResponseStatusCodesEnum.Ringing, null));
            return uas;
        }

        public async Task<bool> Answer(SIPServerUserAgent uas, IMediaSession mediaSession)
        {
            var rtpSession = (RTPSession)mediaSession;
            var invite = uas.CallRequest;
            if (uas.IsUASAnswered || uas.IsCancelled)
            {
                return false;
            }
            if (!rtpSession.SetRemoteDescription(invite.Body))
            {
                uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, "No common audio format");
                return false;
            }

            var remote = invite.RemoteSIPEndPoint.GetIPEndPoint();
            var ok = uas.GetResponse(SIPResponseStatusCodesEnum.Ok, null);
            ok.Header.Contact.Add(SIPContactHeaderFor(_transport.GetContactURI(remote)));
            ok.Header.ContentType = SDP.SDP_MIME_CONTENTTYPE;
            ok.Body = rtpSession.CreateAnswer(_transport.GetLocalAddress(remote));

            uas.IsUASAnswered = true;
            Dialogue = new SIPDialogue
            {
                CallId = invite.Header.CallId,
                LocalTag = uas.LocalTag,
                RemoteTag = invite.Header.From.FromTag,
                RemoteTarget = invite.Header.Contact.FirstOrDefault()?.ContactURI ?? invite.Header.From.FromURI,
                CSeq = 100,
                LocalUserField = SIPFromHeader.Parse(ok.Header.To.ToString()),
                RemoteUserField = SIPToHeader.Parse(invite.Header.From.ToString()),
                RemoteEndPoint = remote
            };
            rtpSession.Start();
            MediaSession = rtpSession;
            lock (_stateLock)
            {
                _incomingRinging = false;
                IsCallActive = true;
            }
            await _transport.SendResponseAsync(ok);
            return true;
        }

        /// <summary>Clears the ringing state of <paramref name="uas"/>; false when it was not the pending call.</summary>
        internal bool ServerCallEnded(SIPServerUserAgent uas)
        {
            lock (_stateLock)
            {
                if (_uas != uas || !_incomingRinging)
                {
                    return false;
                }
                _incomingRinging = false;
                _uas = null;
                return true;
            }
        }

        private void CallEnded(SIPDialogue dialogue)
        {
            lock (_stateLock)
            {
                if (!IsCallActive)
                {
                    return;
                }
                IsCallActive = false;
            }
            (MediaSession as RTPSession)?.Close("hungup");
            OnCallHungup?.Invoke(dialogue);
        }

        /// <summary>
        /// Only a BYE for the active call and a CANCEL for the ringing call are acted on. Any other
        /// request gets no handling and no reply here, unlike SIPSorcery, which also handles
        /// in-dialogue requests such as re-INVITE and REFER.
        /// </summary>
        private Task OnRequestReceived(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (sipRequest.Method == SIPMethodsEnum.BYE && IsCallActive && Dialogue?.CallId == sipRequest.Header.CallId)
            {
                _ = _transport.SendResponseAsync(SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null));
                CallEnded(Dialogue);
            }
            else if (sipRequest.Method == SIPMethodsEnum.CANCEL && _incomingRinging && _uas?.CallRequest.Header.CallId == sipRequest.Header.CallId)
            {
                new UASInviteTransaction(_transport, sipRequest, null).CancelCall();
            }
            return Task.CompletedTask;
        }
    }
}
