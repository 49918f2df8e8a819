/*
 * Keeps a studio's PBX line clients keyed by Guid, forwards their call and audio events through
 * this object's own events, and converts audio between 16 kHz PCM from Teams and each client's
 * negotiated format. Clients join through AddClient, which first evicts any other client with the
 * same account index and device name. Removing a client drops its call and unhooks its handlers.
 * Call events reach subscribers only while the client is still held and its studio matches the one
 * given to the constructor. One receive packet and one send buffer are reused on every audio call.
 */
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.Core.Pbx;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration.TeamsPbxConnection
{
    public class TeamsPbxClients : IDisposable
    {
        /// <summary>
        /// Studio passed to the PBX when dialing and compared against incoming events so only this
        /// studio's calls are forwarded.
        /// </summary>
        private readonly int _studio;
        private readonly Serilog.ILogger _logger;

        /// <summary>
        /// Keyed by each client's Id; lookups and snapshots below skip null values.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IPbxClient> _clients;
        /// <summary>
        /// Its SupportedFormats limit which common formats are offered, and it does the decode,
        /// resample and encode for non-16 kHz lines.
        /// </summary>
        private readonly AudioEncoder _audioCodec;
        /// <summary>
        /// Reused for every outbound frame; 640 bytes holds 320 16-bit samples, which is 20 ms at
        /// 16 kHz.
        /// </summary>
        private readonly RTPPacket _teamsAudioReceivePacket;
        /// <summary>
        /// Returned by GetPcmAudio and overwritten on each call, so callers must copy the samples
        /// before the next packet arrives.
        /// </summary>
        private readonly short[] _teamsAudioSendBuffer;

        public event TeamsFunctionDelegates.PbxCallIncomingDelegate IncomingCall;
        public event TeamsFunctionDelegates.PbxCallUpdatedDelegate OutgoingCallAnswered;
        public event TeamsFunctionDelegates.PbxCallUpdatedDelegate CallTerminated;
        public event TeamsFunctionDelegates.PbxCallUpdatedDelegate CallFailed;
        public event TeamsFunctionDelegates.PbxCallUpdatedDelegate TargetBusy;
        public event TeamsFunctionDelegates.PbxAudioReceivedDelegate AudioReceived;

        public TeamsPbxClients(int studio, Serilog.ILogger logger)
        {
            _studio = studio;
            _logger = logger;

            _clients = new ConcurrentDictionary<Guid, IPbxClient>();
            _audioCodec = new AudioEncoder(false, true);
            _teamsAudioReceivePacket = new Pbx.CustomRTPPacket(640);
            // Sets the header's payload size to the payload buffer's length, so the header reports
            // the full payload.
            _teamsAudioReceivePacket.Header.PayloadSize = _teamsAudioReceivePacket.Payload.Length;
            _teamsAudioSendBuffer = new short[320];
        }

        /// <summary>
        /// Ends any call on every held client and unhooks their handlers.
        /// </summary>
        public void Dispose() { RemoveAllClients(); }

        /// <summary>
        /// Returns false for null or when the Id is already held. Example: if client A holds
        /// account 2 on device "X" and client B arrives with account 2 on "X", A is removed and
        /// unhooked before B is added.
        /// </summary>
        public bool AddClient(IPbxClient client)
        {
            if (client == null)
            {
                _logger.Warning("TeamsPbxClients.AddClient(): client was null!");
                return false;
            }
            else
            {
                foreach (var staleClient in _clients.Values
                    .Where(c => c != null && c.Id != client.Id && c.AccountIndex == client.AccountIndex && c.DeviceName == client.DeviceName)
                    .ToList())
                {
                    // Only the thread that actually removes the stale entry unhooks it. The stale
                    // client is unhooked but its call is not dropped.
                    if (_clients.TryRemove(staleClient.Id, out _))
                    {
                        _logger.Debug("Replacing stale PBX client {StaleId} for account {AccountIndex} of device {DeviceName} with {PbxClientId}.",
                            staleClient.Id, client.AccountIndex, client.DeviceName, client.Id);
                        UnwireClient(staleClient);
                    }
                }

                // Handlers are attached only on a successful add, so repeating AddClient with the
                // same Id never subscribes twice.
                if (_clients.TryAdd(client.Id, client))
                {
                    client.IncomingCall += OnIncomingCall;
                    client.CallAnsweredByRemote += OnCallAnsweredByRemote;
                    client.CallEnded += OnCallEnded;
                    client.CallFailed += OnCallFailed;
                    client.CallTargetBusy += OnCallTargetBusy;
                    client.AudioReceived += OnAudioReceived;
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Drops the call and unhooks before returning true; an unknown Id returns false with no
        /// effect.
        /// </summary>
        public bool TryRemoveClient(Guid pbxClientId)
        {
            if (_clients.TryRemove(pbxClientId, out var pbxClient))
            {
                DisposeClient(pbxClient);
                return true;
            }
            return false;
        }

        public void RemoveAllClients()
        {
            foreach (var client in _clients.Values)
            {
                DisposeClient(client);
            }
            _clients.Clear();
        }

        /// <summary>
        /// Sets the client to Teams mode before dialing. Returns false when the Id is unknown or
        /// dialing throws; the exception is logged, not rethrown.
        /// </summary>
        public async Task<bool> CreateCall(Guid pbxClientId, string name, string number)
        {
            if (TryGetClient(pbxClientId, out var client))
            {
                client.SetConnectionMode(PbxConnectionMode.Teams);
                try
                {
                    await client.CreateCall(name, number, _studio, GetPbxAudioFormats());
                    return true;
                }
                catch (Exception exception)
                {
                    _logger.Warning(exception, "Unable to create PBX call to account {AccountIndex} of device {DeviceName}.", client.AccountIndex, client.DeviceName);
                }
            }
            return false;
        }

        /// <summary>
        /// Failures are logged and swallowed, so callers cannot tell whether the answer succeeded.
        /// </summary>
        public async Task AnswerCall(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client))
            {
                client.SetConnectionMode(PbxConnectionMode.Teams);
                try
                {
                    await client.AnswerCall(GetPbxAudioFormats());
                }
                catch (Exception exception)
                {
                    _logger.Warning(exception, "Unable to answer PBX call from account {AccountIndex} of device {DeviceName}.", client.AccountIndex, client.DeviceName);
                }
            }
        }

        /// <summary>
        /// An unknown Id is ignored.
        /// </summary>
        public void DropCall(Guid pbxClientId, int rejectReason = 603)
        {
            if (TryGetClient(pbxClientId, out var client))
            {
                client.DropCall();
            }
        }

        /// <summary>
        /// Packs the samples into the shared packet. A 16 kHz PCM line gets the packet as is, with
        /// the sample count as its duration. Other lines have the payload decoded, resampled and
        /// re-encoded. Example: 320 samples at 16 kHz on an 8 kHz line become 160 samples before
        /// encoding, sent with duration 20.
        /// </summary>
        public void SendAudioPCM16k(Guid pbxClientId, short[] pcm16k)
        {
            if (TryGetClient(pbxClientId, out var client))
            {
                var audioFormat = client.GetUsedAudioFormat().ToAudioFormat();
                ShortToByteLittleEndian(pcm16k, _teamsAudioReceivePacket.Payload);

                if (audioFormat.FormatID == PelvoNiaConstants.Pcm16kHzFormat.FormatID)
                {
                    client.SendAudio(_teamsAudioReceivePacket, (uint)pcm16k.Length, audioFormat.FormatID);
                }
                else
                {
                    try
                    {
                        // The whole payload buffer is decoded as L16 mono at 16 kHz, the same
                        // layout ShortToByteLittleEndian just wrote.
                        var pcmSamples = _audioCodec.DecodeAudio(_teamsAudioReceivePacket.Payload, new AudioFormat(AudioCodecsEnum.L16, 97, 16000, 1));
                        if (audioFormat.ClockRate != 16000)
                        {
                            pcmSamples = _audioCodec.Resample(pcmSamples, 16000, audioFormat.ClockRate);
                        }
                        var payload = _audioCodec.EncodeAudio(pcmSamples, audioFormat);
                        client.SendAudio(payload, 20u);
                    }
                    catch
                    {}
                }
            }
        }

        public bool IsClientRegisteredAndAvailable(Guid pbxClientId)
        {
            return TryGetClient(pbxClientId, out var client) && client.IsAvailable;
        }

        /// <summary>
        /// Returns a list copy, so callers can enumerate while clients are added or removed.
        /// </summary>
        public IEnumerable<IPbxClient> GetClients()
        {
            return _clients.Where(c => c.Value != null).Select(c => c.Value).ToList();
        }

        public bool TryGetClient(Guid pbxClientId, out IPbxClient pbxClient)
        {
            return _clients.TryGetValue(pbxClientId, out pbxClient) && pbxClient != null;
        }

        /// <summary>
        /// If several clients share an account index, the first one the dictionary yields wins.
        /// </summary>
        public bool TryGetClient(int accountIndex, out IPbxClient pbxClient)
        {
            pbxClient = GetClients().FirstOrDefault(c => c.AccountIndex == accountIndex);
            return pbxClient != null;
        }

        /// <summary>
        /// A null exclusion list counts as empty. Example: accounts 1, 2 and 3 with 2 excluded and
        /// 3 unavailable leave only 1 as a candidate. Otherwise ascending account order is kept
        /// wherever OrderByVideoPreference does not reorder.
        /// </summary>
        public bool TryGetAvailableClient(IEnumerable<int> excludedAccounts, bool videoCall, out IPbxClient pbxClient)
        {
            excludedAccounts = excludedAccounts ?? Enumerable.Empty<int>();
            var clients = GetClients()
                .Where(c => c.IsAvailable && !excludedAccounts.Contains(c.AccountIndex))
                .OrderBy(c => c.AccountIndex);

            pbxClient = PbxLineSelection.OrderByVideoPreference(clients, videoCall).FirstOrDefault();
            return pbxClient != null;
        }

        public IEnumerable<int> GetRegisteredAccounts()
        {
            return GetClients().Select(c => c.AccountIndex).ToList();
        }

        public IEnumerable<Guid> GetRegisteredPbxClientIds()
        {
            return GetClients().Select(c => c.Id).ToList();
        }

        /// <summary>
        /// Only 16 kHz PCM payloads, under either the current or the old format ID, are converted.
        /// Every other type yields an empty array. A payload shorter than 640 bytes leaves earlier
        /// samples at the tail of the shared buffer.
        /// </summary>
        public short[] GetPcmAudio(RTPPacket rtpPacket)
        {
            if (TryGetPbxAudioFormat(rtpPacket.Header.PayloadType, out var audioFormat))
            {
                if (audioFormat.FormatID == GarvidexTHPbx.Constants.PelvoNiaConstants.Pcm16kHzFormat.FormatID
                    || audioFormat.FormatID == GarvidexTHPbx.Constants.PelvoNiaConstants.Pcm16kHzFormatOld.FormatID)
                {
                    ByteToShortLittleEndian(rtpPacket.Payload, _teamsAudioSendBuffer);
                    return _teamsAudioSendBuffer;
                }
            }

            return new short[0];
        }

        /// <summary>
        /// Drops the call first, then unhooks, so events raised during the drop still reach the
        /// handlers.
        /// </summary>
        private void DisposeClient(IPbxClient client)
        {
            if (client != null)
            {
                client.DropCall();
                UnwireClient(client);
            }
        }

        private void UnwireClient(IPbxClient client)
        {
            if (client != null)
            {
                client.IncomingCall -= OnIncomingCall;
                client.CallAnsweredByRemote -= OnCallAnsweredByRemote;
                client.CallEnded -= OnCallEnded;
                client.CallFailed -= OnCallFailed;
                client.CallTargetBusy -= OnCallTargetBusy;
                client.AudioReceived -= OnAudioReceived;
            }
        }

        /// <summary>
        /// Offers 16 kHz PCM first, then the common formats the encoder supports, kept in
        /// CommonAudioFormats order.
        /// </summary>
        private IEnumerable<AudioFormat> GetPbxAudioFormats()
        {
            var commonAudioFormats = PelvoNiaConstants.CommonAudioFormats
                .Where(f => _audioCodec.SupportedFormats.Select(c => c.FormatID).Contains(f.FormatID));
            var audioFormats = new List<AudioFormat> { PelvoNiaConstants.Pcm16kHzFormat };
            audioFormats.AddRange(commonAudioFormats);
            return audioFormats;
        }

        /// <summary>
        /// Maps an RTP payload type to a format. The old 16 kHz ID resolves to the current 16 kHz
        /// format; unknown IDs return false with the default value.
        /// </summary>
        private bool TryGetPbxAudioFormat(int formatId, out AudioFormat audioFormat)
        {
            audioFormat = default;
            if (formatId == PelvoNiaConstants.Pcm16kHzFormat.FormatID
                || formatId == PelvoNiaConstants.Pcm16kHzFormatOld.FormatID)
            {
                audioFormat = PelvoNiaConstants.Pcm16kHzFormat;
                return true;
            }

            if (formatId == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
            {
                audioFormat = PelvoNiaConstants.Pcm48kHzFormat;
                return true;
            }

            if (PelvoNiaConstants.CommonAudioFormats.Any(f => f.FormatID == formatId))
            {
                audioFormat = PelvoNiaConstants.CommonAudioFormats.FirstOrDefault(f => f.FormatID == formatId);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes the low byte first. Example: -2 (0xFFFE) becomes FE, FF. The result must hold at
        /// least twice arr.Length bytes.
        /// </summary>
        private static void ShortToByteLittleEndian(short[] arr, byte[] result)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                result[i * 2] = (byte)arr[i];
                result[i * 2 + 1] = (byte)(arr[i] >> 8);
            }
        }

        /// <summary>
        /// Converts only as many samples as both arrays allow. Example: bytes 34, 12 become 0x1234.
        /// </summary>
        private static void ByteToShortLittleEndian(byte[] arr, short[] result)
        {
            int count = Math.Min(arr.Length / 2, result.Length);
            for (int i = 0; i < count; i++)
            {
                result[i] = (short)((arr[i * 2 + 1] << 8) | arr[i * 2]);
            }
        }

        /// <summary>
        /// Ignores calls not on the primary callout path and decodes "%40" to "@". The studio check
        /// here uses the event's own studio argument, not the client's CurrentStudio.
        /// </summary>
        private void OnIncomingCall(Guid pbxClientId, string number, int studio, SIPCallOutPathEnum CalloutPath)
        {
            if (CalloutPath != SIPCallOutPathEnum.Primary) return;

            number = number.Replace("%40", "@");

            if (TryGetClient(pbxClientId, out var client) && studio == _studio)
            {
                IncomingCall?.Invoke(pbxClientId, client.AccountIndex, number);
            }
        }

        /// <summary>
        /// Forwards only while the client is held and its current studio is this one; the same
        /// filter applies to the ended, failed and busy handlers below.
        /// </summary>
        private void OnCallAnsweredByRemote(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                OutgoingCallAnswered?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        private void OnCallEnded(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                CallTerminated?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        private void OnCallFailed(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                CallFailed?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        private void OnCallTargetBusy(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                TargetBusy?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        /// <summary>
        /// Audio is forwarded with no studio or membership check, unlike the call events.
        /// </summary>
        private void OnAudioReceived(Guid pbxClientId, RTPPacket rtpPacket)
        {
            AudioReceived?.Invoke(pbxClientId, rtpPacket);
        }
    }
}
