/*
 * Wraps a WhatsAppInterface as an ICollaborationTool for audio-only WhatsApp calls. It exposes the
 * interface's incoming, outbound, termination and API-key operations and relays its events.
 * Initialize creates the interface and attaches the handlers; Dispose detaches them and disposes
 * the interface. No member dereferences the interface without a null check, so before Initialize
 * queries yield empty lists, false, null or a completed task, and commands do nothing.
 * Video-related members are no-ops or return null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BravoTo.Module.Core.CollaborationTools.WebRtc;
using BravoTo.Module.Core.CollaborationTools.WhatsApp;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Pbx;
using Serilog;

namespace BravoTo.Module.Core.CollaborationTools
{
    /// <summary>
    /// Collaboration tool for handling WhatsApp Calling API audio calls.
    /// </summary>
    public class CollaborationToolWhatsApp : ICollaborationTool, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IPbxClientsHandler _pbx;
        /// <summary>
        /// Set by Initialize; every member reaches it through ?. so calls made earlier fall back to
        /// defaults instead of throwing.
        /// </summary>
        private WhatsAppInterface? _whatsApp;

        public event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate? CallAdded;
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallRemovedDelegate? CallRemoved;
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate? CallConnectionEstablished;
        public event CollaborationToolsFunctionDelegates.CollaborationToolVideoReceivedDelegate? VideoReceived;
        public event CollaborationToolsFunctionDelegates.CollaborationToolVideoKeyFrameNeededDelegate? VideoKeyFrameNeeded;
        /// <summary>
        /// These tool-specific events go beyond ICollaborationTool and are forwarded from the
        /// interface with unchanged arguments.
        /// </summary>
        public event Action<string>? CallTerminatedByAgent;
        public event Action<string, string>? SdpAnswerReady;
        public event Action<string>? CallEstablished;
        /// <summary>
        /// Arguments arrive in the order call id, account index, device name, studio and on-air
        /// state, as the relaying handler passes them.
        /// </summary>
        public event Action<string, int, string, int, PelvoNia.Models.LineAudioStatus>? CallStateChanged;

        public CollaborationToolWhatsApp(IPbxClientsHandler pbx, ILogger logger)
        {
            _pbx = pbx;
            _logger = logger;
        }

        /// <summary>
        /// Creates the interface from the PBX handler and the given WebRTC settings and subscribes
        /// one handler per event; Dispose removes exactly these seven.
        /// </summary>
        public void Initialize(WebRtcSettings webRtcSettings)
        {
            _whatsApp = new WhatsAppInterface(_pbx, webRtcSettings, _logger);

            _whatsApp.CallAdded += OnCallAdded;
            _whatsApp.CallConnectionEstablished += OnCallConnectionEstablished;
            _whatsApp.CallRemoved += OnCallRemoved;
            _whatsApp.CallTerminatedByAgent += OnCallTerminatedByAgent;
            _whatsApp.SdpAnswerReady += OnSdpAnswerReady;
            _whatsApp.CallEstablished += OnCallEstablished;
            _whatsApp.CallStateChanged += OnCallStateChanged;
        }

        /// <summary>
        /// Detaches all seven handlers, then disposes the interface; if Initialize never ran, it
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_whatsApp != null)
            {
                _whatsApp.CallAdded -= OnCallAdded;
                _whatsApp.CallConnectionEstablished -= OnCallConnectionEstablished;
                _whatsApp.CallRemoved -= OnCallRemoved;
                _whatsApp.CallTerminatedByAgent -= OnCallTerminatedByAgent;
                _whatsApp.SdpAnswerReady -= OnSdpAnswerReady;
                _whatsApp.CallEstablished -= OnCallEstablished;
                _whatsApp.CallStateChanged -= OnCallStateChanged;
                _whatsApp.Dispose();
            }
        }

        public bool IsCallActive(string deviceName, int accountIndex)
        {
            // False when not initialized; otherwise the interface's answer is returned.
            return _whatsApp?.IsCallActive(deviceName, accountIndex) ?? false;
        }

        public void RequestVideoKeyFrame(string deviceName, int accountIndex)
        {
            // WhatsApp calls are audio-only
        }

        public IEnumerable<HybridStudioInfo> GetRelevantDevices()
        {
            return new List<HybridStudioInfo>();
        }

        public IEnumerable<AccountInfo> GetAccounts()
        {
            // Account lists come from the interface, unlike the WebRTC tool, which reads PBX
            // clients directly; an empty list is returned before Initialize.
            return _whatsApp?.GetAccounts() ?? new List<AccountInfo>();
        }

        public IEnumerable<AccountInfo> GetAccounts(string deviceName)
        {
            return _whatsApp?.GetAccounts(deviceName) ?? new List<AccountInfo>();
        }

        public IEnumerable<AccountInfo> GetAccounts(string deviceName, int studio)
        {
            return _whatsApp?.GetAccounts(deviceName, studio) ?? new List<AccountInfo>();
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls()
        {
            return _whatsApp?.GetCalls() ?? new List<CollaborationServerCallInfo>();
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName)
        {
            return _whatsApp?.GetCalls(deviceName) ?? new List<CollaborationServerCallInfo>();
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName, int studio)
        {
            return _whatsApp?.GetCalls(deviceName, studio) ?? new List<CollaborationServerCallInfo>();
        }

        public bool EndCall(string deviceName, int accountIndex)
        {
            // False covers both the uninitialized case and the interface reporting no call to end.
            return _whatsApp?.EndCall(deviceName, accountIndex) ?? false;
        }

        public Task Reset()
        {
            // Returns the interface's own task so callers can await the reset; before Initialize
            // an already completed task is returned.
            return _whatsApp?.Reset() ?? Task.CompletedTask;
        }

        public Task Terminate()
        {
            return _whatsApp?.Terminate() ?? Task.CompletedTask;
        }

        public MediaStatistics GetMediaStatistics()
        {
            // A new default MediaStatistics is returned before Initialize, because the return type
            // is not nullable.
            return _whatsApp?.GetMediaStatistics() ?? new MediaStatistics();
        }

        public AudioStatistics? GetAudioStatistics(string deviceName, int accountIndex)
        {
            return _whatsApp?.GetAudioStatistics(deviceName, accountIndex);
        }

        public VideoStatistics? GetVideoStatistics(string deviceName, int accountIndex)
        {
            // Always null, since these calls carry no video.
            return null;
        }

        /// <summary>
        /// WhatsApp-specific: Update WebRTC settings
        /// </summary>
        public void SetWebRtcSettings(WebRtcSettings settings)
        {
            _whatsApp?.SetWebRtcSettings(settings);
        }

        /// <summary>
        /// WhatsApp-specific: Replaces the API options used by the module.
        /// </summary>
        public void SetWhatsAppApiOptions(BravoTo.Module.Common.Models.WhatsAppApiOptions? options)
        {
            // Null options are passed to the interface as they are.
            _whatsApp?.SetApiOptions(options);
        }

        /// <summary>
        /// WhatsApp-specific: Sets a callback the module uses whenever it
        /// needs an API key for a (DeviceName, Studio) pair.
        /// </summary>
        public void SetApiKeyResolver(Func<string, int, Task<string>> resolver)
        {
            _whatsApp?.SetApiKeyResolver(resolver);
        }

        /// <summary>
        /// WhatsApp-specific: Pushes the API key for a (DeviceName, Studio)
        /// pair into the module.
        /// </summary>
        public bool SetApiKeyForDevice(string deviceName, int studio, string apiKey)
        {
            // Returns false when not initialized; otherwise the interface decides whether the key
            // was taken.
            return _whatsApp?.SetApiKeyForDevice(deviceName, studio, apiKey) ?? false;
        }

        /// <summary>
        /// WhatsApp-specific: Handle incoming call
        /// </summary>
        public Task<bool> HandleIncomingCall(string whatsAppCallId, string fromNumber, string fromName,
            string deviceName, int studio, string sdpOffer, string apiKey = "")
        {
            // Before Initialize the call is reported as not handled through a completed false
            // task; the apiKey default is forwarded unchanged.
            return _whatsApp?.HandleIncomingCall(whatsAppCallId, fromNumber, fromName, deviceName, studio, sdpOffer, apiKey)
                ?? Task.FromResult(false);
        }

        /// <summary>
        /// WhatsApp-specific: Terminate an active call by WhatsApp call ID
        /// </summary>
        public void TerminateCall(string whatsAppCallId)
        {
            // Ends a call by WhatsApp's own call id, whereas EndCall works from device name and
            // account index.
            _whatsApp?.TerminateCall(whatsAppCallId);
        }

        /// <summary>
        /// WhatsApp-specific: Hands the SDP answer for an outbound call to
        /// the module.
        /// </summary>
        public void SetOutboundAnswer(string toNumber, string whatsAppCallId, string sdpAnswer)
        {
            // Outbound sessions are identified by the destination number; HasOutboundSession
            // checks whether one exists for a number.
            _whatsApp?.SetOutboundAnswer(toNumber, whatsAppCallId, sdpAnswer);
        }

        /// <summary>
        /// WhatsApp-specific: Notifies the module that an outbound call was accepted.
        /// </summary>
        public void NotifyOutboundAccepted(string toNumber, string callId)
        {
            _whatsApp?.NotifyOutboundAccepted(toNumber, callId);
        }

        /// <summary>
        /// WhatsApp-specific: Returns true if an outbound session exists
        /// for this number.
        /// </summary>
        public bool HasOutboundSession(string toNumber)
        {
            return _whatsApp?.HasOutboundSession(toNumber) ?? false;
        }

        #region Event Handlers

        /// <summary>
        /// Each handler re-raises the interface event on this tool with the same arguments, so
        /// subscribers attach once to the tool.
        /// </summary>
        private void OnCallAdded(CollaborationServerCallUpdatedEventArgs e)
        {
            CallAdded?.Invoke(e);
        }

        private void OnCallConnectionEstablished(CollaborationServerCallUpdatedEventArgs e)
        {
            CallConnectionEstablished?.Invoke(e);
        }

        private void OnCallRemoved(CollaborationServerCallRemovedEventArgs e)
        {
            CallRemoved?.Invoke(e);
        }

        private void OnCallTerminatedByAgent(string callId)
        {
            CallTerminatedByAgent?.Invoke(callId);
        }

        private void OnSdpAnswerReady(string callId, string sdp)
        {
            SdpAnswerReady?.Invoke(callId, sdp);
        }

        private void OnCallEstablished(string callId)
        {
            CallEstablished?.Invoke(callId);
        }

        private void OnCallStateChanged(string callId, int accountIndex, string deviceName, int studio, PelvoNia.Models.LineAudioStatus onAirState)
        {
            CallStateChanged?.Invoke(callId, accountIndex, deviceName, studio, onAirState);
        }

        #endregion
    }
}
