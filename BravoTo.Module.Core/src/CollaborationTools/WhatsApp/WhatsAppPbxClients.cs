/*
 * Keeps a concurrent map of PBX line clients, keyed by client ID, for one studio, subscribing to
 * each line's call and audio events when it is added and unsubscribing when it is replaced or
 * removed. Call events are re-raised as IncomingCall, CallTerminated, TargetBusy and CallFailed
 * with the line's AccountIndex, but only when they belong to this studio. Incoming calls are
 * relayed only when their callout path is WhatsApp. Audio packets are passed on without any
 * filter. AnswerCall switches a line to WebRTC client mode before answering with a format list
 * that puts 48 kHz and 16 kHz PCM first.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.Core.Pbx;
using Serilog;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PbxConnectionMode = BravoTo.Module.PelvoNia.Models.PbxConnectionMode;

namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    /// <summary>
    /// Manages the PBX clients that serve the WhatsApp outgoing calls of one studio and
    /// relays their call state and audio.
    /// </summary>
    public class WhatsAppPbxClients : IDisposable
    {
        /// <summary>
        /// Compared with the studio argument of incoming calls and with the client's CurrentStudio
        /// on every other call event.
        /// </summary>
        private readonly int _studio;
        private readonly ILogger _logger;
        /// <summary>
        /// AddClient keeps at most one entry per AccountIndex. Lookups treat a null value as
        /// absent.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IPbxClient> _clients;
        private readonly RTPPacket _audioReceivePacket;
        /// <summary>
        /// Read only for its SupportedFormats, which decide which common formats are offered when
        /// answering.
        /// </summary>
        private readonly AudioEncoder _audioCodec = new AudioEncoder(false, true);

        public event MicrosoftTeams.TeamsFunctionDelegates.PbxCallIncomingDelegate IncomingCall;
        public event MicrosoftTeams.TeamsFunctionDelegates.PbxCallUpdatedDelegate CallTerminated;
        public event MicrosoftTeams.TeamsFunctionDelegates.PbxCallUpdatedDelegate TargetBusy;
        public event MicrosoftTeams.TeamsFunctionDelegates.PbxCallUpdatedDelegate CallFailed;
        /// <summary>Fires for each RTP packet received from a line.</summary>
        public event MicrosoftTeams.TeamsFunctionDelegates.PbxAudioReceivedDelegate AudioReceived;

        public WhatsAppPbxClients(int studio, ILogger logger)
        {
            _studio = studio;
            _logger = logger;
            _clients = new ConcurrentDictionary<Guid, IPbxClient>();
            _audioReceivePacket = new CustomRTPPacket(960);
            _audioReceivePacket.Header.PayloadSize = _audioReceivePacket.Payload.Length;
        }

        public void Dispose()
        {
            RemoveAllClients();
        }

        public bool AddClient(IPbxClient client)
        {
            if (client == null)
                return false;

            // The matches are copied with ToList before removal, so the dictionary is not changed
            // while the query is being enumerated.
            foreach (var staleClient in _clients.Values.Where(c => c != null && c.Id != client.Id && c.AccountIndex == client.AccountIndex).ToList())
            {
                if (_clients.TryRemove(staleClient.Id, out var _))
                {
                    _logger.Debug("Replacing stale PBX client {StaleId} for line {AccountIndex} with {PbxClientId}.", staleClient.Id, client.AccountIndex, client.Id);
                    UnwireClient(staleClient);
                }
            }

            // Handlers are attached only when TryAdd succeeds, so re-adding the same ID never
            // subscribes twice.
            if (_clients.TryAdd(client.Id, client))
            {
                client.IncomingCall += OnIncomingCall;
                client.CallEnded += OnCallEnded;
                client.CallTargetBusy += OnCallTargetBusy;
                client.CallFailed += OnCallFailed;
                client.AudioReceived += OnAudioReceived;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops any call on the line before unsubscribing. Returns false if the ID is unknown.
        /// </summary>
        public bool TryRemoveClient(Guid pbxClientId)
        {
            if (_clients.TryRemove(pbxClientId, out var client))
            {
                DisposeClient(client);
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

            // Clear runs after every client has had its call dropped and its handlers removed.
            _clients.Clear();
        }

        /// <summary>
        /// Answers the call on the given PBX line in WebRTC client mode.
        /// </summary>
        public async Task AnswerCall(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client))
            {
                // The mode is set before answering and stays set if answering throws. The
                // exception is only logged, so callers never see the failure. An unknown ID does
                // nothing.
                client.SetConnectionMode(PbxConnectionMode.WebRtcClientMode);
                try
                {
                    await client.AnswerCall(GetPbxAudioFormats());
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Unable to answer WhatsApp call on line {AccountIndex}.", client.AccountIndex);
                }
            }
        }

        public void DropCall(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client))
            {
                client.DropCall();
            }
        }

        public bool TryGetClient(Guid pbxClientId, out IPbxClient pbxClient)
        {
            // An entry stored with a null value also yields false.
            return _clients.TryGetValue(pbxClientId, out pbxClient) && pbxClient != null;
        }

        public IEnumerable<IPbxClient> GetClients()
        {
            // Returns a copied list, so callers can enumerate it while clients are added or
            // removed.
            return _clients.Where(c => c.Value != null).Select(c => c.Value).ToList();
        }

        public bool IsClientRegisteredAndAvailable(Guid pbxClientId)
        {
            return TryGetClient(pbxClientId, out var client) && client.IsAvailable;
        }

        /// <summary>
        /// Order matters: 48 kHz PCM, then 16 kHz PCM, then those CommonAudioFormats whose FormatID
        /// the encoder supports, in the common list's order.
        /// </summary>
        private IEnumerable<AudioFormat> GetPbxAudioFormats()
        {
            var availableFormats = PelvoNiaConstants.CommonAudioFormats.Where(f => _audioCodec.SupportedFormats.Select(c => c.FormatID).Contains(f.FormatID));
            var request = new List<AudioFormat>
            {
                PelvoNiaConstants.Pcm48kHzFormat,
                PelvoNiaConstants.Pcm16kHzFormat
            };
            request.AddRange(availableFormats);

            return request;
        }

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
                client.CallEnded -= OnCallEnded;
                client.CallTargetBusy -= OnCallTargetBusy;
                client.CallFailed -= OnCallFailed;
                client.AudioReceived -= OnAudioReceived;
            }
        }

        private void OnIncomingCall(Guid pbxClientId, string number, int studio, SIPCallOutPathEnum calloutPath)
        {
            // A call without the WhatsApp path is always ignored. It is logged only when the line
            // is known and the studio matches.
            if (calloutPath != SIPCallOutPathEnum.WhatsApp)
            {
                if (TryGetClient(pbxClientId, out var rejectedClient) && studio == _studio)
                {
                    _logger.Debug("Call to {Number} on WhatsApp line {AccountIndex} ignored: INVITE has no 'CalloutPath: whatsapp' header (path {CalloutPath}).", number, rejectedClient.AccountIndex, calloutPath);
                }
                return;
            }

            // Both a known line and a matching studio are required. Subscribers get the line's
            // AccountIndex rather than the studio.
            if (TryGetClient(pbxClientId, out var client) && studio == _studio)
            {
                _logger.Debug("Studio {Studio} requested outgoing WhatsApp call to {Number} on line {AccountIndex}.", studio, number, client.AccountIndex);
                IncomingCall?.Invoke(pbxClientId, client.AccountIndex, number);
            }
        }

        private void OnCallEnded(Guid pbxClientId)
        {
            // End, busy and failure events have no studio argument, so the line's CurrentStudio is
            // checked instead.
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                _logger.Debug("WhatsApp PBX call on account {AccountIndex} ended.", client.AccountIndex);
                CallTerminated?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        private void OnCallTargetBusy(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                _logger.Debug("Line {AccountIndex} busy. Try next line for WhatsApp call.", client.AccountIndex);
                TargetBusy?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        private void OnCallFailed(Guid pbxClientId)
        {
            if (TryGetClient(pbxClientId, out var client) && client.CurrentStudio == _studio)
            {
                _logger.Debug("WhatsApp call on line {AccountIndex} failed. Try next line.", client.AccountIndex);
                CallFailed?.Invoke(pbxClientId, client.AccountIndex);
            }
        }

        /// <summary>
        /// Unlike the call events, audio is forwarded for any line with no studio or lookup check.
        /// </summary>
        private void OnAudioReceived(Guid pbxClientId, RTPPacket rtpPacket)
        {
            AudioReceived?.Invoke(pbxClientId, rtpPacket);
        }
    }
}
