// Stand-in for the RTP and SDP classes of the SIPSorcery library (not served by NuGet): RTP packets
// over UDP for the one audio format both sides' SDP agree on. Written from the callers (007 derives
// from RTPPacket and RTPHeader and overrides GetBytes; 012 sends with SendAudio/SendAudio2).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SIPSorcery.SIP;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video }

    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

    /// <summary>
    /// This stub keeps only the MIME content type. The library's SDP class also parses and builds
    /// session descriptions; here RTPSession does that itself on plain strings.
    /// </summary>
    public class SDP
    {
        public const string SDP_MIME_CONTENTTYPE = "application/sdp";
    }

    public struct SDPAudioVideoMediaFormat
    {
        private readonly AudioFormat _audioFormat;

        public bool IsEmpty { get; }
        public int ID => _audioFormat.FormatID;
        public string Name => _audioFormat.FormatName;
        public string Rtpmap => IsEmpty ? null : $"{Name}/{_audioFormat.RtpClockRate}" + (_audioFormat.ChannelCount > 1 ? $"/{_audioFormat.ChannelCount}" : "");

        public SDPAudioVideoMediaFormat()
        {
            _audioFormat = default;
            IsEmpty = true;
        }

        public SDPAudioVideoMediaFormat(AudioFormat audioFormat)
        {
            _audioFormat = audioFormat;
            IsEmpty = false;
        }

        public AudioFormat ToAudioFormat() => _audioFormat;

        public override string ToString() => IsEmpty ? "" : $"{ID} {Rtpmap}";
    }

    public class RTPHeader
    {
        public const int MIN_HEADER_LEN = 12;

        public int Version { get; set; } = 2;
        public int PaddingFlag { get; set; }
        public int HeaderExtensionFlag { get; set; }
        public int CSRCCount { get; set; }
        public int MarkerBit { get; set; }
        public int PayloadType { get; set; }
        public ushort SequenceNumber { get; set; }
        public uint Timestamp { get; set; }
        public uint SyncSource { get; set; }
        public ushort ExtensionProfile { get; set; }
        /// <summary>Extension length in 32-bit words.</summary>
        public ushort ExtensionLength { get; set; }
        public byte[] ExtensionPayload { get; set; }
        public int PayloadSize { get; set; }

        public int Length => MIN_HEADER_LEN + 4 * CSRCCount + (HeaderExtensionFlag == 1 ? 4 + 4 * ExtensionLength : 0);

        public RTPHeader()
        {
        }

        internal static RTPHeader Parse(byte[] packet, out int headerLength)
        {
            if (packet.Length < MIN_HEADER_LEN)
            {
                throw new FormatException("RTP packet too short.");
            }
            var header = new RTPHeader
            {
                Version = packet[0] >> 6,
                PaddingFlag = (packet[0] >> 5) & 1,
                HeaderExtensionFlag = (packet[0] >> 4) & 1,
                CSRCCount = packet[0] & 0x0F,
                MarkerBit = packet[1] >> 7,
                PayloadType = packet[1] & 0x7F,
                SequenceNumber = (ushort)((packet[2] << 8) | packet[3]),
                Timestamp = (uint)((packet[4] << 24) | (packet[5] << 16) | (packet[6] << 8) | packet[7]),
                SyncSource = (uint)((packet[8] << 24) | (packet[9] << 16) | (packet[10] << 8) | packet[11])
            };
            headerLength = MIN_HEADER_LEN + 4 * header.CSRCCount;
            if (header.HeaderExtensionFlag == 1 && packet.Length >= headerLength + 4)
            {
                header.ExtensionProfile = (ushort)((packet[headerLength] << 8) | packet[headerLength + 1]);
                header.ExtensionLength = (ushort)((packet[headerLength + 2] << 8) | packet[headerLength + 3]);
                header.ExtensionPayload = packet.AsSpan(headerLength + 4, Math.Min(header.ExtensionLength * 4, packet.Length - headerLength - 4)).ToArray();
                headerLength += 4 + header.ExtensionLength * 4;
            }
            if (header.Version != 2 || headerLength > packet.Length)
            {
                throw new FormatException("Not an RTP packet.");
            }
            int padding = header.PaddingFlag == 1 ? packet[packet.Length - 1] : 0;
            header.PayloadSize = Math.Max(0, packet.Length - headerLength - padding);
            return header;
        }

        public virtual byte[] GetBytes()
        {
            var buffer = new byte[Length];
            buffer[0] = (byte)((Version << 6) | (PaddingFlag << 5) | (HeaderExtensionFlag << 4) | CSRCCount);
            buffer[1] = (byte)((MarkerBit << 7) | (PayloadType & 0x7F));
            buffer[2] = (byte)(SequenceNumber >> 8);
            buffer[3] = (byte)SequenceNumber;
            WriteUInt32(buffer, 4, Timestamp);
            WriteUInt32(buffer, 8, SyncSource);
            if (HeaderExtensionFlag == 1)
            {
                int offset = MIN_HEADER_LEN + 4 * CSRCCount;
                buffer[offset] = (byte)(ExtensionProfile >> 8);
                buffer[offset + 1] = (byte)ExtensionProfile;
                buffer[offset + 2] = (byte)(ExtensionLength >> 8);
                buffer[offset + 3] = (byte)ExtensionLength;
                if (ExtensionPayload != null)
                {
                    Buffer.BlockCopy(ExtensionPayload, 0, buffer, offset + 4, Math.Min(ExtensionPayload.Length, ExtensionLength * 4));
                }
            }
            return buffer;
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }

    public class RTPPacket
    {
        public RTPHeader Header { get; set; }
        public byte[] Payload { get; set; }

        public RTPPacket()
        {
            Header = new RTPHeader();
        }

        public RTPPacket(int payloadSize) : this()
        {
            Payload = new byte[payloadSize];
            Header.PayloadSize = payloadSize;
        }

        public RTPPacket(byte[] packet)
        {
            Header = RTPHeader.Parse(packet, out int headerLength);
            Payload = packet.AsSpan(headerLength, Header.PayloadSize).ToArray();
        }

        public virtual byte[] GetBytes()
        {
            var header = Header.GetBytes();
            var buffer = new byte[header.Length + Payload.Length];
            Buffer.BlockCopy(header, 0, buffer, 0, header.Length);
            Buffer.BlockCopy(Payload, 0, buffer, header.Length, Payload.Length);
            return buffer;
        }
    }

    public class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind { get; }
        public bool IsRemote { get; }
        public List<SDPAudioVideoMediaFormat> Capabilities { get; }
        public MediaStreamStatusEnum StreamStatus { get; }
        public uint Ssrc { get; set; }

        public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
        {
            Kind = kind;
            IsRemote = isRemote;
            Capabilities = capabilities;
            StreamStatus = streamStatus;
            Ssrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
        }
    }

    public class AudioStream
    {
        public MediaStreamTrack LocalTrack { get; internal set; }
        internal SDPAudioVideoMediaFormat SendingFormat { get; set; } = new SDPAudioVideoMediaFormat();
        internal IPEndPoint DestinationEndPoint { get; set; }

        public SDPAudioVideoMediaFormat GetSendingFormat() => SendingFormat;
    }

    public interface IMediaSession
    {
        bool HasAudio { get; }
    }

    /// <summary>
    /// One audio stream over a UDP socket. The local SDP lists the track's formats; the remote
    /// SDP decides the single format both sides send: the answerer takes the first offered
    /// format it has (by payload ID), the offerer the first answered one.
    /// </summary>
    public class RTPSession : IMediaSession, IDisposable
    {
        private static readonly TimeSpan RtpTimeout = TimeSpan.FromSeconds(30);

        private Socket _socket;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _sendLock = new object();
        private ushort _sequenceNumber = (ushort)Random.Shared.Next(ushort.MaxValue);
        private uint _timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);
        private DateTime _lastRtpReceived;
        private Timer _timeoutTimer;
        private bool _timeoutRaised;

        public AudioStream AudioStream { get; private set; }
        public bool AcceptRtpFromAny { get; set; }
        public bool IsClosed { get; private set; }
        public bool HasAudio => AudioStream?.LocalTrack != null;

        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket> OnRtpPacketReceived;
        public event Action<SDPMediaTypesEnum> OnTimeout;

        /// <summary>
        /// All three arguments are ignored, so no multiplexing choice or secure (DTLS-SRTP) setup
        /// happens, unlike in the library. The socket here is opened only by the first CreateOffer
        /// or CreateAnswer.
        /// </summary>
        public RTPSession(bool isMediaMultiplexed, bool isRtcpMultiplexed, bool isSecure)
        {
        }

        /// <summary>
        /// Any track becomes the single audio stream, whatever its Kind, unlike the library, which
        /// keeps audio and video streams apart. A second call replaces the AudioStream, which drops
        /// any sending format and destination already set.
        /// </summary>
        public void addTrack(MediaStreamTrack track)
        {
            AudioStream = new AudioStream { LocalTrack = track };
        }

        internal IPEndPoint LocalEndPoint => (IPEndPoint)_socket?.LocalEndPoint;

        private void Bind(IPAddress localAddress)
        {
            if (_socket != null)
            {
                return;
            }
            _socket = new Socket(localAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(localAddress, 0));
            _ = Task.Run(() => UdpReceiveLoop.Run(_socket, 2048, _cts.Token, OnDatagram));
        }

        internal string CreateOffer(IPAddress localAddress)
        {
            Bind(localAddress);
            return BuildSdp(localAddress, AudioStream.LocalTrack.Capabilities);
        }

        internal string CreateAnswer(IPAddress localAddress)
        {
            Bind(localAddress);
            return BuildSdp(localAddress, new List<SDPAudioVideoMediaFormat> { AudioStream.SendingFormat });
        }

        private string BuildSdp(IPAddress address, List<SDPAudioVideoMediaFormat> formats)
        {
            string ipVersion = address.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
            var sb = new StringBuilder();
            sb.Append("v=0\r\n");
            sb.Append($"o=- {Random.Shared.Next(1, int.MaxValue)} 0 IN {ipVersion} {address}\r\n");
            sb.Append("s=-\r\n");
            sb.Append($"c=IN {ipVersion} {address}\r\n");
            sb.Append("t=0 0\r\n");
            sb.Append($"m=audio {LocalEndPoint.Port} RTP/AVP {string.Join(" ", formats.Select(f => f.ID))}\r\n");
            foreach (var format in formats)
            {
                sb.Append($"a=rtpmap:{format.ID} {format.Rtpmap}\r\n");
            }
            sb.Append("a=sendrecv\r\n");
            return sb.ToString();
        }

        /// <summary>Takes the remote address and picks the sending format; false when no format matches.</summary>
        internal bool SetRemoteDescription(string sdp)
        {
            IPAddress address = null;
            int port = 0;
            List<int> payloadIds = null;
            foreach (var rawLine in (sdp ?? "").Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("c=") && address == null || line.StartsWith("c=") && payloadIds != null)
                {
                    var parts = line.Substring(2).Split(' ');
                    if (parts.Length >= 3 && IPAddress.TryParse(parts[2].Split('/')[0], out var a))
                    {
                        address = a;
                    }
                }
                else if (line.StartsWith("m=audio ") && payloadIds == null)
                {
                    var parts = line.Substring(2).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    port = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    payloadIds = parts.Skip(3).Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToList();
                }
            }
            if (address == null || payloadIds == null || AudioStream == null)
            {
                return false;
            }
            AudioStream.DestinationEndPoint = new IPEndPoint(address, port);
            foreach (int id in payloadIds)
            {
                var local = AudioStream.LocalTrack.Capabilities.Where(f => f.ID == id).ToList();
                if (local.Count > 0)
                {
                    AudioStream.SendingFormat = local[0];
                    return true;
                }
            }
            return false;
        }

        internal void Start()
        {
            _lastRtpReceived = DateTime.Now;
            // The library raises OnTimeout from its RTCP session's activity check. Here a
            // one-second timer raises it at most once, after 30 seconds without an accepted RTP
            // packet.
            _timeoutTimer = new Timer(_ =>
            {
                if (!_timeoutRaised && !IsClosed && DateTime.Now - _lastRtpReceived > RtpTimeout)
                {
                    _timeoutRaised = true;
                    OnTimeout?.Invoke(SDPMediaTypesEnum.audio);
                }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        private void OnDatagram(IPEndPoint remote, byte[] data)
        {
            var destination = AudioStream?.DestinationEndPoint;
            if (!AcceptRtpFromAny && (destination == null || !destination.Equals(remote)))
            {
                return;
            }
            RTPPacket packet;
            try
            {
                packet = new RTPPacket(data);
            }
            catch (FormatException)
            {
                return;
            }
            // These datagrams are taken as RTCP and dropped unread. No reports or BYE are
            // processed and they do not count as activity, unlike the library, which runs an RTCP
            // session.
            if (packet.Header.PayloadType >= 72 && packet.Header.PayloadType <= 76)
            {
                return; // RTCP
            }
            _lastRtpReceived = DateTime.Now;
            try
            {
                OnRtpPacketReceived?.Invoke(remote, SDPMediaTypesEnum.audio, packet);
            }
            catch (Exception)
            {
                // A listener's failure must not end the receive loop.
            }
        }

        public void SendAudio(uint durationRtpUnits, byte[] sample)
        {
            var packet = new RTPPacket { Payload = sample };
            packet.Header.PayloadSize = sample.Length;
            Send(durationRtpUnits, packet, AudioStream.SendingFormat.ID);
        }

        /// <summary>Sends a caller-built packet (its own GetBytes) with the negotiated payload type.</summary>
        public void SendAudio2(uint durationRtpUnits, RTPPacket rtpPacket)
        {
            Send(durationRtpUnits, rtpPacket, AudioStream.SendingFormat.ID);
        }

        /// <summary>Sends a caller-built packet with the given payload type.</summary>
        public void SendAudio2(uint durationRtpUnits, RTPPacket rtpPacket, int payloadTypeId)
        {
            Send(durationRtpUnits, rtpPacket, payloadTypeId);
        }

        private void Send(uint durationRtpUnits, RTPPacket packet, int payloadType)
        {
            var destination = AudioStream?.DestinationEndPoint;
            if (IsClosed || _socket == null || destination == null || AudioStream.SendingFormat.IsEmpty)
            {
                return;
            }
            lock (_sendLock)
            {
                packet.Header.Version = 2;
                packet.Header.PayloadType = payloadType;
                packet.Header.SequenceNumber = _sequenceNumber++;
                packet.Header.Timestamp = _timestamp;
                packet.Header.SyncSource = AudioStream.LocalTrack.Ssrc;
                try
                {
                    _socket.SendTo(packet.GetBytes(), destination);
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                _timestamp += durationRtpUnits;
            }
        }

        /// <summary>
        /// The reason is ignored and no RTCP BYE is sent, unlike in the library. The method only
        /// stops the timeout timer, cancels the receive loop and closes the socket.
        /// </summary>
        public void Close(string reason)
        {
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;
            _timeoutTimer?.Dispose();
            _cts.Cancel();
            _socket?.Close();
        }

        public void Dispose()
        {
            Close(null);
        }
    }
}
