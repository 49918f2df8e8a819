/*
 * Declares what core logic needs from one WebRTC client call: the client's device name, studio,
 * account indices and call id, its session and settings data, its on-air and talkback state, and
 * events for the call's lifecycle. Signaling runs both ways. Remote SDP and ICE come in through
 * SetWebRtcDescription and SetWebRtcIceCandidate, and local ones go out through the
 * WebRtcDescription and WebRtcIceCandidate events. StartPbxCall receives the PBX clients to use,
 * and the Get methods report codecs and statistics.
 */
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Domain.Enums;
using SIPSorcery.Net;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    /// <summary>
    /// Provides client specific data and access functions for the core logic handlers.
    /// </summary>
    internal interface IWebRtcCallHandler
    {
        string ClientDeviceName { get; }


        int ClientStudio { get; }


        int[] ClientAccountIndices { get; }


        WebRtcSessionInfo SessionInfo { get; }


        WebRtcClientSettingsInfo ClientSettings { get; }


        LineAudioStatus OnAirState { get; }

        int TalkbackIndex { get; }


        int TalkbackSlider { get; }


        int TalkbackChannel { get; }


        string CallId { get; }


        event Action<string, int> CallAdded;


        event Action<string> CallEnded;


        event Action<string> ConnectionEstablished;


        event Action<string, int> PbxCallTargetBusy;


        event Action<CollaborationToolVideoReceivedEventArgs> VideoReceived;


        event Action<string, RTCSessionDescriptionInit> WebRtcDescription;


        event Action<string, RTCIceCandidate> WebRtcIceCandidate;


        event Action<string, LineAudioStatus> OnAirStateChanged;


        void Terminate();


        void EndCall();


        GarvidexAudioCodec GetWebRtcAudioCodec();


        void RequestVideoKeyFrame();


        void SendVideoToRemoteClient(VideoBuffer videoBuffer);


        /// <summary>
        /// Returns a Task, so callers should await it before relying on the description being
        /// applied.
        /// </summary>
        Task SetWebRtcDescription(RTCSessionDescriptionInit description);


        /// <summary>
        /// Incoming candidates use the init type, while the outbound event carries RTCIceCandidate;
        /// these are distinct SIPSorcery types.
        /// </summary>
        void SetWebRtcIceCandidate(RTCIceCandidateInit candidate);


        Task StartPbxCall(IEnumerable<IPbxClient> pbxClients);


        MediaStatistics GetMediaStats();


        WebRtcAudioStatistics GetAudioStats();


        WebRtcVideoStatistics GetVideoStats();


        GarvidexVideoCodec GetWebRtcVideoCodec();


        void SetTalkbackActive(int talkbackIndex);


        void SetTalkbackSlider(int talkbackSlider);


        void SetRemoteQuality(byte remoteQualityBits);
    }
}
