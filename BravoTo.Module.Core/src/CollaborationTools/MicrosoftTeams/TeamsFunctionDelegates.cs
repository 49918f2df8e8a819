/*
 * Declares handler signatures for events between the Teams side and the PBX side: incoming,
 * updated, removed and terminated calls, received audio and video, key frame requests, bot
 * registration and connection state changes, and NDI stream state. PBX-side delegates identify a
 * call by PBX client id, while Teams-side ones use a call id string or a registration id plus
 * account index.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Modules.GraphApiInterface.Models;
using Microsoft.Graph.Models;
using SIPSorceryMedia.Abstractions;
using System;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams
{
    public static class TeamsFunctionDelegates
    {
        public delegate void PbxCallIncomingDelegate(Guid pbxClientId, int accountIndex, string targetMail);

        /// <summary>
        /// PBX audio is handed on as a whole SIPSorcery RTP packet.
        /// </summary>
        public delegate void PbxAudioReceivedDelegate(Guid pbxClientId, SIPSorcery.Net.RTPPacket rtpPacket);

        public delegate void PbxCallUpdatedDelegate(Guid pbxClientId, int accountIndex);

        /// <summary>
        /// Teams audio arrives as a buffer of 16-bit samples with a time stamp.
        /// </summary>
        public delegate void TeamsAudioReceivedDelegate(string callId, short[] buffer, long timeStamp);

        public delegate void TeamsBotRegistrationUpdateDelegate(Guid registrationId);

        public delegate void TeamsVideoKeyFrameNeededDelegate(TeamsVideoKeyFrameNeededEventArgs eventArgs);

        public delegate void TeamsCallConnectionEstablished(string callId, CallDirection direction, bool isMeeting);

        public delegate void TeamsCallIncomingDelegate(string callId, MsUser caller);

        public delegate void TeamsCallNdiStreamStateUpdateDelegate(Guid registrationid, int accountIndex, bool set);

        public delegate void TeamsCallRemovedDelegate(Guid registrationId, int accountIndex, CallEndedReason reason);

        public delegate void TeamsCallTerminatedDelegate(string callId);

        public delegate void TeamsCallUpdatedDelegate(Guid registrationId, int accountIndex);

        public delegate void TeamsConnectStateUpdateDelegate(MsTeamsConnectState connectState);

        public delegate void TeamsVideoReceivedDelegate(Models.EventArgs.CollaborationToolVideoReceivedEventArgs eventArgs);
    }
}
