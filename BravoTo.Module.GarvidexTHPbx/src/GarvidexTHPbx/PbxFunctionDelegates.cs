/*
 * Declares the delegate signatures for PBX events, keyed by client Guid where a client exists:
 * registration, removal and pending registration raised by Pbx, plus incoming call, call update,
 * timeout, audio and streaming-info notifications.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Models;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using SIPSorcery.SIP;

namespace BravoTo.Module.GarvidexTHPbx
{
    public class PbxFunctionDelegates
    {
        public delegate void PbxRegistrationTimeout(Guid pbxClientId);

        public delegate void PbxIncomingCallDelegate(Guid pbxClientId, string number, int studio, SIPCallOutPathEnum CalloutPath);

        public delegate void PbxUpdatedCallDelegate(Guid pbxClientId);

        public delegate void PbxClientRegisteredDelegate(IPbxClient client);

        public delegate void PbxClientRemovedDelegate(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName);

        /// <summary>
        /// user is the To user name that must be passed back to Pbx.SendFinalRegisterResponse to
        /// answer the held REGISTER.
        /// </summary>
        public delegate void PbxClientTriesRegistering(string deviceName, IEnumerable<int> studios, int accountIndex, string user);

        public delegate void PbxPcmAudioReceivedDelegate(Guid pbxClientId, short[] audioData);

        public delegate void PbxAudioReceivedDelegate(Guid pbxClientId, RTPPacket rtpPacket);

        public delegate void PbxAudioStreamingInfoUpdatedDelegate(Guid pbxClientId);
    }
}
