/*
 * Keeps one record per active call, keyed by account index and device name, and routes incoming
 * video frames to the Video event for those calls. NotifyCallCreated and NotifyCallEnded add and
 * remove records and attach or detach an audio-status handler on the matching PBX client, which
 * keeps each record's NDI flag current. Video comes either from a registered hybrid client sender,
 * forwarded per call, or as NDI video per device and studio. NDI video is fanned out to every call
 * there that has no hybrid sender and whose audio is connected or on test.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Pbx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Core.ClientVideo
{
    internal class ClientVideoProvider : IClientVideoProvider
    {
        #region - - - - - - Fields - - - - - -

        /// <summary>
        /// Guarded by lock (this), also for lookups from the video threads.
        /// </summary>
        private readonly List<CallInfo> _callInfos;
        /// <summary>
        /// Source of the PBX clients, searched on each lookup by account index and device name or
        /// by client id.
        /// </summary>
        private readonly IPbxClientsHandler _pbxClientsHandler;

        #endregion

        #region - - - - - - Events - - - - - -

        /// <summary>
        /// Raised on the pushing thread once per forwarded frame; for NDI video it is raised
        /// outside the lock, once per matching call.
        /// </summary>
        public event Action<ClientVideoEventArgs> Video;

        #endregion

        #region - - - - - - Constructors - - - - - -

        public ClientVideoProvider(IPbxClientsHandler pbxClientsHandler)
        {
            _callInfos = new List<CallInfo>();
            _pbxClientsHandler = pbxClientsHandler;
        }

        #endregion

        #region - - - - - - Methods - - - - - -

        /// <summary>
        /// A second create for the same account and device replaces the old record, so its hybrid
        /// flag goes back to false and the NDI flag is read again from the client's current audio
        /// status.
        /// </summary>
        public void NotifyCallCreated(int accountIndex, string deviceName, int studio)
        {
            CallInfo callInfo = null;

            // TryGetCallInfo takes this same lock again; C# locks are reentrant, so the nested
            // lock on this thread does not block.
            lock (this)
            {
                if (TryGetCallInfo(accountIndex, deviceName, out callInfo))
                {
                    _callInfos.Remove(callInfo);
                }

                callInfo = new CallInfo
                {
                    AccountIndex = accountIndex,
                    DeviceName = deviceName,
                    Studio = studio,
                    NdiReceiveState = ShouldReceiveNdiVideo(accountIndex, deviceName)
                };
                _callInfos.Add(callInfo);
            }
            // If no PBX client matches yet, no handler is attached and the NDI flag stays as
            // computed above.
            if (TryGetPbxClient(accountIndex, deviceName, out IPbxClient pbxClient))
            {
                pbxClient.AudioStreamingInfoUpdated += OnPbxClientAudioStreamingInfoUpdated;
            }
        }

        public void NotifyCallEnded(int accountIndex, string deviceName)
        {
            lock (this)
            {
                if (TryGetCallInfo(accountIndex, deviceName, out CallInfo callInfo))
                {
                    _callInfos.Remove(callInfo);
                }
            }
            // Without detaching, the client would keep calling the handler, which would then find
            // no record and do nothing.
            if (TryGetPbxClient(accountIndex, deviceName, out IPbxClient pbxClient))
            {
                pbxClient.AudioStreamingInfoUpdated -= OnPbxClientAudioStreamingInfoUpdated;
            }
        }

        /// <summary>
        /// Has effect only while a call record exists; from then on NDI frames skip this call and
        /// PushHybridClientVideo forwards its frames.
        /// </summary>
        public void RegisterHybridClientVideoSender(int accountIndex, string deviceName)
        {
            if (TryGetCallInfo(accountIndex, deviceName, out CallInfo callInfo))
            {
                callInfo.UseHybridClientVideo = true;
            }
        }

        /// <summary>
        /// Turns NDI forwarding back on for the call, as long as its audio status still allows it.
        /// </summary>
        public void RemoveHybridVideoClientSender(int accountIndex, string deviceName)
        {
            if (TryGetCallInfo(accountIndex, deviceName, out CallInfo callInfo))
            {
                callInfo.UseHybridClientVideo = false;
            }
        }

        /// <summary>
        /// Frames for unknown calls or calls without a registered hybrid sender are dropped; the
        /// studio comes from the call record.
        /// </summary>
        public void PushHybridClientVideo(int accountIndex, string deviceName, VideoBuffer videoBuffer)
        {
            if (!TryGetCallInfo(accountIndex, deviceName, out CallInfo callInfo))
                return;

            if (!callInfo.UseHybridClientVideo)
                return;

            Video?.Invoke(new ClientVideoEventArgs()
            {
                AccountIndex = accountIndex,
                DeviceName = deviceName,
                Studio = callInfo.Studio,
                Video = videoBuffer
            });
        }

        /// <summary>
        /// Example: calls (account 1, "Cam", studio 2) and (account 3, "Cam", studio 2), both with
        /// the NDI flag set and no hybrid sender, give two events for one frame that differ only in
        /// AccountIndex and share the same buffer.
        /// </summary>
        public void PushNdiVideo(string deviceName, int studio, VideoBuffer videoBuffer)
        {
            List<CallInfo> targets;
            lock (this)
            {
                // The matches are copied to a list under the lock, so handlers run without holding
                // it and list changes during the loop cannot break the enumeration.
                targets = _callInfos.Where(c =>
                         c.DeviceName == deviceName && c.Studio == studio 
                                                    && c.UseHybridClientVideo == false 
                                                    && c.NdiReceiveState == true).ToList();
            }
            foreach (var callInfo in targets)
            {
                Video?.Invoke(new ClientVideoEventArgs()
                {
                    AccountIndex = callInfo.AccountIndex,
                    DeviceName = deviceName,
                    Studio = studio,
                    Video = videoBuffer
                });
            }
        }
        /// <summary>
        /// Returns the first match; NotifyCallCreated keeps at most one record per account and
        /// device.
        /// </summary>
        private bool TryGetCallInfo(int accountIndex, string deviceName, out CallInfo callInfo)
        {
            lock (this)
            {
                callInfo = _callInfos.FirstOrDefault(c => c.AccountIndex == accountIndex && c.DeviceName == deviceName);
            }
            return callInfo != null;
        }

        /// <summary>
        /// Queries GetClients on every call; a client matches only on both account index and device
        /// name.
        /// </summary>
        private bool TryGetPbxClient(int accountIndex, string deviceName, out IPbxClient pbxClient)
        {
            pbxClient = _pbxClientsHandler.GetClients().FirstOrDefault(c => c.AccountIndex == accountIndex && c.DeviceName == deviceName);
            return pbxClient != null;
        }

        private bool ShouldReceiveNdiVideo(int accountIndex, string deviceName)
        {
            if (TryGetPbxClient(accountIndex, deviceName, out IPbxClient pbxClient))
            {
                return ShouldReceiveNdiVideo(pbxClient);
            }
            
            return false;
        }

        /// <summary>
        /// Only the Connected and OnTest audio statuses allow NDI video; any other status turns it
        /// off.
        /// </summary>
        private bool ShouldReceiveNdiVideo(IPbxClient pbxClient)
        {
            return pbxClient.AudioStreamingInfo.AudioStatus == PelvoNia.Models.LineAudioStatus.Connected 
                || pbxClient.AudioStreamingInfo.AudioStatus == PelvoNia.Models.LineAudioStatus.OnTest;
        }

        /// <summary>
        /// Finds the client by id, then its call record, and recomputes that record's NDI flag;
        /// unknown clients or calls are ignored.
        /// </summary>
        private void OnPbxClientAudioStreamingInfoUpdated(Guid pbxClientId)
        {
            IPbxClient pbxClient = _pbxClientsHandler.GetClients().FirstOrDefault(c => c.Id == pbxClientId);
            if (pbxClient == null)
            {
                return;
            }
            if (TryGetCallInfo(pbxClient.AccountIndex, pbxClient.DeviceName, out CallInfo callInfo))
            {
                callInfo.NdiReceiveState = ShouldReceiveNdiVideo(pbxClient);
            }
        }
        #endregion

        #region - - - - - - Classes, Enums, Structs, Delegates, EventArgs - - - - - -

        /// <summary>
        /// Mutable per-call state; its flags are changed in place by the hybrid registration
        /// methods and the status handler.
        /// </summary>
        private class CallInfo
        {
            #region - - - - - - Properties - - - - - -

            public int AccountIndex { get; set; }
            public string DeviceName { get; set; }
            public int Studio { get; set; }
            public bool UseHybridClientVideo { get; set; }
            public bool NdiReceiveState { get; set; }

            #endregion
        }

        #endregion
    }
}
