// Stand-in for the SIP transport and transaction layer of the SIPSorcery library (not served by
// NuGet): SIP over UDP with the trace events 012 subscribes to, server transactions that answer
// retransmitted requests from their last response, and client transactions that retransmit until
// answered. Written from the callers.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP
{
    public abstract class SIPChannel : IDisposable
    {
        public abstract IPEndPoint ListeningEndPoint { get; }

        internal abstract Task SendAsync(IPEndPoint destination, byte[] buffer);

        internal abstract void Start(Action<SIPChannel, IPEndPoint, byte[]> onReceive);

        public abstract void Dispose();
    }

    /// <summary>
    /// Receives datagrams on a bound UDP socket until cancelled; each goes to onReceive as a copy.
    /// Shared by the SIP channel and the RTP session.
    /// </summary>
    internal static class UdpReceiveLoop
    {
        internal static async Task Run(Socket socket, int bufferSize, CancellationToken cancel, Action<IPEndPoint, byte[]> onReceive)
        {
            var buffer = new byte[bufferSize];
            EndPoint any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (!cancel.IsCancellationRequested)
            {
                SocketReceiveFromResult result;
                try
                {
                    result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancel);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (Exception)
                {
                    break;
                }
                onReceive((IPEndPoint)result.RemoteEndPoint, buffer.AsSpan(0, result.ReceivedBytes).ToArray());
            }
        }
    }

    public class SIPUDPChannel : SIPChannel
    {
        private readonly Socket _socket;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public override IPEndPoint ListeningEndPoint { get; }

        public SIPUDPChannel(IPEndPoint endPoint)
        {
            _socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            if (OperatingSystem.IsWindows())
            {
                // Ignore ICMP port unreachable, which would otherwise end the receive loop.
                _socket.IOControl(-1744830452, new byte[] { 0 }, null);
            }
            _socket.Bind(endPoint);
            ListeningEndPoint = (IPEndPoint)_socket.LocalEndPoint;
        }

        internal override async Task SendAsync(IPEndPoint destination, byte[] buffer)
        {
            await _socket.SendToAsync(buffer, SocketFlags.None, destination);
        }

        internal override void Start(Action<SIPChannel, IPEndPoint, byte[]> onReceive)
        {
            _ = Task.Run(() => UdpReceiveLoop.Run(_socket, 65535, _cts.Token, (remote, data) => onReceive(this, remote, data)));
        }

        public override void Dispose()
        {
            _cts.Cancel();
            _socket.Close();
        }
    }

    public class SIPTransaction
    {
        public DateTime InitialTransmit { get; internal set; } = DateTime.Now;
        public SIPRequest TransactionRequest { get; internal set; }
        internal SIPResponse LastResponse { get; set; }
        internal SIPTransport Transport { get; set; }
        internal string Key { get; set; }
    }

    public class SIPNonInviteTransaction : SIPTransaction
    {
        public SIPNonInviteTransaction(SIPTransport sipTransport, SIPRequest sipRequest, SIPEndPoint outboundProxy)
        {
            // The outboundProxy argument is neither stored nor used in this stub, whereas
            // SIPSorcery's transaction sends its messages through a given outbound proxy.
            Transport = sipTransport;
            TransactionRequest = sipRequest;
        }

        public void SendResponse(SIPResponse sipResponse)
        {
            _ = Transport.SendResponseAsync(sipResponse);
        }
    }

    /// <summary>
    /// Server side of an INVITE. Built for a CANCEL request it stands for the INVITE that the
    /// CANCEL names, which CancelCall then ends with 487.
    /// </summary>
    public class UASInviteTransaction : SIPTransaction
    {
        private readonly SIPRequest _cancelRequest;

        internal event Action<UASInviteTransaction> Cancelled;
        internal bool IsCancelled { get; private set; }
        internal bool IsAcknowledged { get; set; }

        public UASInviteTransaction(SIPTransport sipTransport, SIPRequest sipRequest, SIPEndPoint outboundProxy, bool noCDR = false)
        {
            // The noCDR argument is ignored in this stub and no call detail record is made,
            // whereas SIPSorcery creates one for the transaction unless noCDR is true.
            Transport = sipTransport;
            if (sipRequest.Method == SIPMethodsEnum.CANCEL)
            {
                _cancelRequest = sipRequest;
                var invite = sipTransport.FindInviteServerTransaction(sipRequest);
                TransactionRequest = invite?.TransactionRequest ?? sipRequest;
                _target = invite;
            }
            else
            {
                TransactionRequest = sipRequest;
                sipTransport.AddInviteServerTransaction(this);
            }
        }

        private readonly UASInviteTransaction _target;

        public void CancelCall()
        {
            var invite = _cancelRequest != null ? _target : this;
            if (_cancelRequest != null)
            {
                var status = invite != null ? SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist;
                _ = Transport.SendResponseAsync(SIPResponse.GetResponse(_cancelRequest, status, null));
            }
            if (invite != null && !invite.IsCancelled && (invite.LastResponse == null || invite.LastResponse.StatusCode < 200))
            {
                invite.IsCancelled = true;
                _ = Transport.SendResponseAsync(SIPResponse.GetResponse(invite.TransactionRequest, SIPResponseStatusCodesEnum.RequestTerminated, null));
                invite.Cancelled?.Invoke(invite);
            }
        }
    }

    public class SIPTransport
    {
        private static readonly TimeSpan T1 = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan TransactionLifetime = TimeSpan.FromSeconds(32);

        private readonly List<SIPChannel> _channels = new List<SIPChannel>();
        private readonly ConcurrentDictionary<string, SIPTransaction> _serverTransactions = new ConcurrentDictionary<string, SIPTransaction>();
        private readonly ConcurrentDictionary<string, UASInviteTransaction> _inviteServerTransactions = new ConcurrentDictionary<string, UASInviteTransaction>();
        private readonly ConcurrentDictionary<string, ClientTransaction> _clientTransactions = new ConcurrentDictionary<string, ClientTransaction>();
        private ILogger _traceLogger;

        public string ContactHost { get; set; }

        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest> SIPRequestInTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest> SIPRequestOutTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse> SIPResponseInTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse> SIPResponseOutTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, string, SIPValidationFieldsEnum, string> SIPBadRequestInTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, string, SIPValidationFieldsEnum, string> SIPBadResponseInTraceEvent;
        public event Action<SIPTransaction, SIPRequest, int> SIPRequestRetransmitTraceEvent;
        public event Action<SIPTransaction, SIPResponse, int> SIPResponseRetransmitTraceEvent;
        public event Action<IPEndPoint, IPEndPoint, byte[], int> STUNRequestReceived;
        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> SIPTransportRequestReceived;

        public SIPTransport()
        {
        }

        public void EnableTraceLogs()
        {
            _traceLogger = LogFactory.CreateLogger("SIPSorcery.SIPTransport");
        }

        public void AddSIPChannel(SIPChannel channel)
        {
            _channels.Add(channel);
            channel.Start(OnMessageReceived);
        }

        public void Shutdown()
        {
            foreach (var channel in _channels)
            {
                channel.Dispose();
            }
            _channels.Clear();
            foreach (var tx in _clientTransactions.Values)
            {
                tx.Completion.TrySetResult(null);
            }
        }

        internal SIPChannel DefaultChannel => _channels.FirstOrDefault();

        /// <summary>Local address to write into Contact, Via and SDP for a given destination.</summary>
        internal IPAddress GetLocalAddress(IPEndPoint destination)
        {
            var listening = DefaultChannel.ListeningEndPoint.Address;
            if (!listening.Equals(IPAddress.Any) && !listening.Equals(IPAddress.IPv6Any))
            {
                return listening;
            }
            using var probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(destination);
            return ((IPEndPoint)probe.LocalEndPoint).Address;
        }

        internal SIPURI GetContactURI(IPEndPoint destination)
        {
            string host = !string.IsNullOrEmpty(ContactHost) ? ContactHost : GetLocalAddress(destination).ToString();
            return SIPURI.ParseSIPURI($"sip:{host}:{DefaultChannel.ListeningEndPoint.Port}");
        }

        internal SIPViaHeader CreateVia(IPEndPoint destination)
        {
            return new SIPViaHeader
            {
                ContactAddress = $"{GetLocalAddress(destination)}:{DefaultChannel.ListeningEndPoint.Port}",
                Branch = "z9hG4bK" + Guid.NewGuid().ToString("N").Substring(0, 16),
                OtherParams = ";rport"
            };
        }

        /// <summary>
        /// Sends a response to where its request came from. A server transaction sends one final
        /// response: a second one for the same request is dropped.
        /// </summary>
        public async Task<SocketError> SendResponseAsync(SIPResponse sipResponse)
        {
            var channel = DefaultChannel;
            if (channel == null || sipResponse.RemoteSIPEndPoint == null)
            {
                return SocketError.NotConnected;
            }
            string key = ServerKey(sipResponse.Header.Vias.FirstOrDefault()?.Branch, sipResponse.Header.CSeqMethod, sipResponse.Header.CSeq);
            if (_serverTransactions.TryGetValue(key, out var tx))
            {
                if (tx.LastResponse != null && tx.LastResponse.StatusCode >= 200)
                {
                    return SocketError.Success;
                }
                tx.LastResponse = sipResponse;
            }
            if (sipResponse.Header.CSeqMethod == SIPMethodsEnum.INVITE && _inviteServerTransactions.TryGetValue(InviteKey(sipResponse.Header.CallId, sipResponse.Header.CSeq), out var inviteTx))
            {
                inviteTx.LastResponse = sipResponse;
                if (sipResponse.StatusCode >= 200 && sipResponse.StatusCode < 300)
                {
                    _ = RetransmitUntilAcknowledged(inviteTx, sipResponse);
                }
            }
            return await SendResponseBytes(channel, sipResponse);
        }

        private async Task<SocketError> SendResponseBytes(SIPChannel channel, SIPResponse sipResponse)
        {
            try
            {
                var local = new SIPEndPoint(channel.ListeningEndPoint);
                await channel.SendAsync(sipResponse.RemoteSIPEndPoint.GetIPEndPoint(), sipResponse.GetBytes());
                Trace("SIP response sent to {Remote}:\n{Message}", sipResponse.RemoteSIPEndPoint, sipResponse);
                SIPResponseOutTraceEvent?.Invoke(local, sipResponse.RemoteSIPEndPoint, sipResponse);
                return SocketError.Success;
            }
            catch (SocketException ex)
            {
                return ex.SocketErrorCode;
            }
            catch (ObjectDisposedException)
            {
                return SocketError.NotConnected;
            }
        }

        /// <summary>A 2xx to INVITE is repeated (T1, 2T1, ... capped at 4 s) until the ACK arrives.</summary>
        private async Task RetransmitUntilAcknowledged(UASInviteTransaction tx, SIPResponse response)
        {
            var interval = T1;
            int count = 0;
            var started = DateTime.Now;
            while (DateTime.Now - started < TransactionLifetime)
            {
                await Task.Delay(interval);
                if (tx.IsAcknowledged || DefaultChannel == null)
                {
                    break;
                }
                count++;
                SIPResponseRetransmitTraceEvent?.Invoke(tx, response, count);
                await SendResponseBytes(DefaultChannel, response);
                interval = TimeSpan.FromMilliseconds(Math.Min(interval.TotalMilliseconds * 2, 4000));
            }
            _inviteServerTransactions.TryRemove(InviteKey(tx.TransactionRequest.Header.CallId, tx.TransactionRequest.Header.CSeq), out _);
        }

        /// <summary>Sends a request without waiting for a response (ACK, or a request whose answer is not needed).</summary>
        public async Task<SocketError> SendRequestAsync(IPEndPoint destination, SIPRequest sipRequest)
        {
            var channel = DefaultChannel;
            if (channel == null)
            {
                return SocketError.NotConnected;
            }
            try
            {
                sipRequest.RemoteSIPEndPoint = new SIPEndPoint(destination);
                await channel.SendAsync(destination, sipRequest.GetBytes());
                Trace("SIP request sent to {Remote}:\n{Message}", destination, sipRequest);
                SIPRequestOutTraceEvent?.Invoke(new SIPEndPoint(channel.ListeningEndPoint), sipRequest.RemoteSIPEndPoint, sipRequest);
                return SocketError.Success;
            }
            catch (SocketException ex)
            {
                return ex.SocketErrorCode;
            }
            catch (ObjectDisposedException)
            {
                return SocketError.NotConnected;
            }
        }

        /// <summary>
        /// Sends a request in a client transaction and returns its final response, or null when
        /// none arrives within 32 s. Provisional responses go to <paramref name="onProvisional"/>.
        /// </summary>
        public async Task<SIPResponse> SendRequestAndWaitAsync(IPEndPoint destination, SIPRequest sipRequest, Action<SIPResponse> onProvisional = null)
        {
            var tx = new ClientTransaction
            {
                Transport = this,
                TransactionRequest = sipRequest,
                OnProvisional = onProvisional,
                Key = ClientKey(sipRequest.Header.Vias[0].Branch, sipRequest.Method)
            };
            _clientTransactions[tx.Key] = tx;
            try
            {
                await SendRequestAsync(destination, sipRequest);
                var interval = T1;
                int count = 0;
                var started = DateTime.Now;
                while (true)
                {
                    var remaining = TransactionLifetime - (DateTime.Now - started);
                    if (remaining <= TimeSpan.Zero)
                    {
                        return null;
                    }
                    var wait = tx.ProvisionalReceived ? remaining : (interval < remaining ? interval : remaining);
                    var finished = await Task.WhenAny(tx.Completion.Task, Task.Delay(wait));
                    if (finished == tx.Completion.Task)
                    {
                        return tx.Completion.Task.Result;
                    }
                    if (!tx.ProvisionalReceived)
                    {
                        count++;
                        SIPRequestRetransmitTraceEvent?.Invoke(tx, sipRequest, count);
                        await SendRequestAsync(destination, sipRequest);
                        interval = TimeSpan.FromMilliseconds(Math.Min(interval.TotalMilliseconds * 2, 4000));
                    }
                }
            }
            finally
            {
                _clientTransactions.TryRemove(tx.Key, out _);
            }
        }

        internal void AddInviteServerTransaction(UASInviteTransaction tx)
        {
            _inviteServerTransactions[InviteKey(tx.TransactionRequest.Header.CallId, tx.TransactionRequest.Header.CSeq)] = tx;
        }

        internal UASInviteTransaction FindInviteServerTransaction(SIPRequest request)
        {
            return _inviteServerTransactions.TryGetValue(InviteKey(request.Header.CallId, request.Header.CSeq), out var tx) ? tx : null;
        }

        private static string InviteKey(string callId, int cseq) => callId + "|" + cseq;

        private static string ServerKey(string branch, SIPMethodsEnum method, int cseq) => branch + "|" + method + "|" + cseq;

        private static string ClientKey(string branch, SIPMethodsEnum method) => branch + "|" + method;

        private void OnMessageReceived(SIPChannel channel, IPEndPoint remote, byte[] buffer)
        {
            var localEp = new SIPEndPoint(channel.ListeningEndPoint);
            var remoteEp = new SIPEndPoint(remote);

            if (buffer.Length > 0 && (buffer[0] == 0x00 || buffer[0] == 0x01))
            {
                STUNRequestReceived?.Invoke(channel.ListeningEndPoint, remote, buffer, buffer.Length);
                return;
            }

            string message = Encoding.UTF8.GetString(buffer);
            if (message.Trim().Length == 0)
            {
                return; // keep-alive
            }

            if (message.StartsWith("SIP/2.0", StringComparison.Ordinal))
            {
                SIPResponse response;
                try
                {
                    response = SIPResponse.ParseSIPResponse(message);
                }
                catch (Exception ex)
                {
                    SIPBadResponseInTraceEvent?.Invoke(localEp, remoteEp, ex.Message, SIPValidationFieldsEnum.Response, message);
                    return;
                }
                response.LocalSIPEndPoint = localEp;
                response.RemoteSIPEndPoint = remoteEp;
                Trace("SIP response received from {Remote}:\n{Message}", remoteEp, message);
                SIPResponseInTraceEvent?.Invoke(localEp, remoteEp, response);
                var branch = response.Header.Vias.FirstOrDefault()?.Branch;
                if (branch != null && _clientTransactions.TryGetValue(ClientKey(branch, response.Header.CSeqMethod), out var clientTx))
                {
                    if (response.StatusCode < 200)
                    {
                        clientTx.ProvisionalReceived = true;
                        clientTx.OnProvisional?.Invoke(response);
                    }
                    else
                    {
                        clientTx.Completion.TrySetResult(response);
                    }
                }
                return;
            }

            SIPRequest request;
            try
            {
                request = SIPRequest.ParseSIPRequest(message);
            }
            catch (Exception ex)
            {
                SIPBadRequestInTraceEvent?.Invoke(localEp, remoteEp, ex.Message, SIPValidationFieldsEnum.Request, message);
                return;
            }
            request.LocalSIPEndPoint = localEp;
            request.RemoteSIPEndPoint = remoteEp;
            Trace("SIP request received from {Remote}:\n{Message}", remoteEp, message);

            if (request.Method == SIPMethodsEnum.ACK)
            {
                var inviteTx = FindInviteServerTransaction(request);
                if (inviteTx != null)
                {
                    inviteTx.IsAcknowledged = true;
                }
            }
            else
            {
                string key = ServerKey(request.Header.Vias[0].Branch, request.Method, request.Header.CSeq);
                var fresh = new SIPTransaction { Transport = this, TransactionRequest = request, Key = key };
                var tx = _serverTransactions.GetOrAdd(key, fresh);
                if (tx != fresh)
                {
                    // Retransmitted request: repeat the last response, if there is one yet.
                    if (tx.LastResponse != null)
                    {
                        SIPResponseRetransmitTraceEvent?.Invoke(tx, tx.LastResponse, 1);
                        tx.LastResponse.RemoteSIPEndPoint = remoteEp;
                        _ = SendResponseBytes(channel, tx.LastResponse);
                    }
                    return;
                }
                _ = Task.Delay(TransactionLifetime).ContinueWith(_ => _serverTransactions.TryRemove(key, out var __));
            }

            SIPRequestInTraceEvent?.Invoke(localEp, remoteEp, request);

            var handlers = SIPTransportRequestReceived;
            if (handlers != null)
            {
                foreach (Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        var task = handler(localEp, remoteEp, request);
                        task?.ContinueWith(t => Trace("Request handler failed: {Error}", t.Exception?.GetBaseException().Message, null), TaskContinuationOptions.OnlyOnFaulted);
                    }
                    catch (Exception ex)
                    {
                        Trace("Request handler failed: {Error}", ex.Message, null);
                    }
                }
            }
        }

        private void Trace(string template, object a, object b)
        {
            _traceLogger?.LogDebug(template, a, b);
        }

        private class ClientTransaction : SIPTransaction
        {
            public TaskCompletionSource<SIPResponse> Completion { get; } = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Action<SIPResponse> OnProvisional { get; set; }
            public bool ProvisionalReceived { get; set; }
        }
    }
}
