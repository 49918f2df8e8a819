using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Models;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorceryMedia.Abstractions;

namespace BravoTo.Module.GarvidexTHPbx.Client {
	/// <summary>
	/// Disposing the client ends its use. AnswerCall, RejectCall, HangUpCall and the other call
	/// methods take no call argument, so each acts on the client's current call.
	/// </summary>
	public interface IPbxClient : IDisposable {
		/// <summary>
		/// After this event, the call is accepted with AnswerCall or declined with RejectCall.
		/// </summary>
		event PbxFunctionDelegates.PbxIncomingCallDelegate IncomingCall;

		event PbxFunctionDelegates.PbxUpdatedCallDelegate CallAnsweredByRemote;

		event PbxFunctionDelegates.PbxUpdatedCallDelegate CallEnded;

		/// <summary>
		/// CreateCall returns no call. Its result arrives only through this event.
		/// </summary>
		event PbxFunctionDelegates.PbxUpdatedCallDelegate OutgoingCallCreated;

		event PbxFunctionDelegates.PbxUpdatedCallDelegate CallFailed;

		event PbxFunctionDelegates.PbxUpdatedCallDelegate CallTargetBusy;

		event PbxFunctionDelegates.PbxAudioReceivedDelegate AudioReceived;

		/// <summary>
		/// This fires when the period last set with RestartRegistrationTimer runs out.
		/// </summary>
		event PbxFunctionDelegates.PbxRegistrationTimeout RegistrationTimeout;

		event PbxFunctionDelegates.PbxAudioStreamingInfoUpdatedDelegate AudioStreamingInfoUpdated;

		/// <summary>
		/// This event carries no data, so handlers must read AllStudios or NdiExtensionStudios
		/// again to see the change.
		/// </summary>
		event Action StudiosUpdated;

		Guid Id { get; }

		int AccountIndex { get; }

		/// <summary>
		/// This can differ from CurrentStudio, which holds the studio currently selected.
		/// </summary>
		int DefaultStudio { get; }

		IEnumerable<int> AllStudios { get; }

		string DeviceName { get; }

		bool IsAvailable { get; }

		/// <summary>
		/// Main license info
		/// </summary>
		LicenseInfo LicenseInfo { get; }

		/// <summary>
		/// Remote legs endpoint
		/// </summary>
		IPEndPoint RemoteEndPoint { get; }

		/// <summary>
		/// AudioStreamingInfoUpdated reports changes to this value, so a copy read earlier may be
		/// out of date.
		/// </summary>
		AudioStreamingInfo AudioStreamingInfo { get; }

		/// <summary>
		/// Gets current selected studio
		/// </summary>
		int CurrentStudio { get; }

		/// <summary>
		/// Gets all studios setted as OutputNdi
		/// </summary>
		IEnumerable<int> NdiExtensionStudios { get; }

		/// <summary>
		/// Gets whether Microsoft Teams converter is enable or not
		/// </summary>
		bool EnableMicrosoftTeams { get; }

		/// <summary>
		/// Gets whether WEBRTC features is enable or not
		/// </summary>
		bool EnableWebRtc { get; }

		/// <summary>
		/// Gets whether WHATSAPP features is enable or not
		/// </summary>
		bool EnableWhatsApp { get; }

		/// <summary>
		/// Sends an incoming SIP request to the PBX.
		/// </summary>
		/// <param name="localSIPEndPoint">The local SIP end point that received the request.</param>
		/// <param name="remoteEndPoint">The remote SIP end point that sent the request.</param>
		/// <param name="sipRequest">The SIP request that was received.</param>
		/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
		Task ProcessIncomingRequest(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

		/// <summary>
		/// Defines registration timeout in seconds
		/// </summary>
		/// <param name="seconds"></param>
		void RestartRegistrationTimer(long seconds);

		/// <summary>
		/// Try to create a call. Need to subscribe at event
		/// OutgoingCallCreated
		/// </summary>
		/// <param name="fromName">The client name</param>
		/// <param name="fromNumber">The SIP user</param>
		/// <param name="studio">The studio in use</param>
		/// <param name="audioFormats">Formats that are supported by client</param>
		/// <returns></returns>
		Task CreateCall(string fromName, string fromNumber, int studio, IEnumerable<AudioFormat> audioFormats);

		/// <summary>
		/// Answers an incoming call
		/// </summary>
		/// <param name="audioFormats"></param>
		Task AnswerCall(IEnumerable<AudioFormat> audioFormats);

		/// <summary>
		/// Reject a call
		/// </summary>
		/// <param name="responseCode"></param>
		void RejectCall(int responseCode = (int)SIPResponseStatusCodesEnum.Decline);

		/// <summary>
		/// Hangs up a call cancelling the operation
		/// </summary>
		void CancelCall();

		/// <summary>
		/// Hangs up an active call
		/// </summary>
		void HangUpCall();

		/// <summary>
		/// Drops a call that is renegotiating status
		/// </summary>
		void DropCall();

		/// <summary>
		/// Send audio to active live
		/// </summary>
		/// <param name="sample"></param>
		/// <param name="durationRtpUnits"></param>
		void SendAudio(byte[] sample, uint durationRtpUnits);

		/// <summary>
		/// Gets the total bandwith consumed by service
		/// </summary>
		/// <param name="txInBitsPerSecond"></param>
		/// <param name="rxInBitsPerSecond"></param>
		void GetAudioDataRates(out long txInBitsPerSecond, out long rxInBitsPerSecond);

		/// <summary>
		/// Gets the audio format negotiated with the remote party
		/// </summary>
		/// <returns></returns>
		SDPAudioVideoMediaFormat GetUsedAudioFormat();

		/// <summary>
		/// Send an RTP packet to the remote party with the probable audio format.
		/// </summary>
		/// <param name="rtpPacket"></param>
		/// <param name="durationRtpUnits"></param>
		void SendAudio(RTPPacket rtpPacket, uint durationRtpUnits);

		/// <summary>
		/// Send an RTP packet to the remote party with the specific payloadTypeID. That is the audio codec in use.
		/// </summary>
		void SendAudio(RTPPacket rtpPacket, uint durationRtpUnits, int payloadTypeID);

		/// <summary>
		/// This is the mode setting for Teams, WebRTC, dual-channel WebRTC and WhatsApp.
		/// EnableMicrosoftTeams, EnableWebRtc and EnableWhatsApp report which features are enabled.
		/// </summary>
		void SetConnectionMode(PbxConnectionMode connectionMode);

		/// <summary>
		/// This flag is set separately from SetConnectionMode, even though the mode list also has a
		/// WebRtcDualChannel member.
		/// </summary>
		void SetWebRtcDualChannelFlag(bool isActive);

		/// <summary>
		/// Indicates the talkback channel, in a number of 0 to 64. Note that the core operation is with base 0, so, subtraction will be made if needed
		/// </summary>
		/// <param name="value"></param>
		void SetTalkbackChannel(int value);

		/// <summary>
		/// This pairs with SetTalkbackChannel, which takes 0 to 64 and may subtract one to work
		/// with base 0. Do not assume the base of the returned value without checking the
		/// implementation.
		/// </summary>
		int GetTalkbackChannel();

		/// <summary>
		/// Sets the slider position to receive talkback audio, only for WebRtc applications (used by GARVIDEXHal on user's device)
		/// </summary>
		/// <param name="isActive"></param>
		void SetTalkbackActive(bool isActive);

		/// <summary>
		/// Gets the slider position to receive talkback audio, only for WebRtc applications (used by GARVIDEXHal on user's device)
		/// </summary>
		bool IsTalkbackActive();

		/// <summary>
		/// Sets the slider position to receive talkback audio or not, only for WebRtc applications (used by GARVIDEXHal on user's device)
		/// </summary>
		/// <param name="value"></param>
		void SetTalkbackSlider(int value);

		/// <summary>
		/// This pairs with SetTalkbackSlider and applies only to WebRtc applications.
		/// </summary>
		int GetTalkbackSlider();

		/// <summary>
		/// Set remote client quality bitmask
		/// </summary>
		/// <param name="remoteQualityBits"></param>
		void SetRemoteQuality(byte remoteQualityBits);

		/// <summary>
		/// This returns the bitmask set by SetRemoteQuality. As a byte, it holds at most eight
		/// flags.
		/// </summary>
		byte GetRemoteQuality();

		/// <summary>
		/// Updates the studios available to this client
		/// </summary>
		/// <param name="studios"></param>
		bool UpdateAllStudios(IEnumerable<int> studios);

		/// <summary>
		/// Adds or removes studios to receive Ndi server
		/// </summary>
		/// <param name="studios"></param>
		bool UpdateNdiExtensionStudios(IEnumerable<int> studios);

		/// <summary>
		/// Sets the WhatsApp call id used by this client.
		/// </summary>
		/// <param name="whatsAppCallId"></param>
		void SetWhatsAppCallId(string whatsAppCallId);
	}
}
