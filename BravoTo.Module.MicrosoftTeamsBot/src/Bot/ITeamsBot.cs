/*
 * Contract for a Teams calling bot. Callers drive its lifecycle and HTTP entry point, address
 * calls by string id for control, media and quality statistics, and learn of call and media
 * changes through events. The code here gives only signatures, so it sets no order between
 * methods.
 */
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    public interface ITeamsBot
    {
        event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate IncomingCall;
        event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate OutgoingCallCreated;
        event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate CallConnectionEstablished;
        event TeamsBotFunctionDelegates.TeamsCallEndedDelegate TerminatedCall;
        /// <summary>
        /// Incoming audio and video arrive through these events, while outgoing media goes through
        /// the send methods below; both are keyed by call id.
        /// </summary>
        event TeamsBotFunctionDelegates.TeamsAudioReceivedDelegate AudioReceived;
        event TeamsBotFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        event TeamsBotFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;
        Task TerminateAsync();
        Task Initialize();
        Task<HttpResponseMessage> ProcessIncomingRequestAsync(HttpRequestMessage request);
        bool IsInitialized();
        ICallCollection Calls();
        Task<string> CreateCallAsync(string userId);
        Task<bool> AnswerCallAsync(string callId);
        /// <summary>
        /// The reason is optional and defaults to null, so callers may reject a call without giving
        /// one.
        /// </summary>
        Task<bool> RejectCallAsync(string callId, Microsoft.Graph.Models.RejectReason? rejectReason = null);
        Task<bool> HangUpCallAsync(string callId);
        Task<bool> DropCallAsync(string callId);
        Task<string> JoinOnlineMeetingAsync(string joinUrl);
        /// <summary>
        /// Audio is passed as 16-bit signed samples, the size of a C# short.
        /// </summary>
        void SendAudio(string callId, short[] data);
        void SendVideo(string callId, IntPtr data, long length, VideoFormat format, long timeStamp);
        void RequestVideoKeyFrame(string callId);
        void SubscribeToVideoWithHighResolution(string callId);
        AudioQualityOfExperienceData GetAudioStats(string callId);
        VideoQualityOfExperienceData GetVideoStats(string callId);
        void SubscribeToVideoWithLowResolution(string callId);
    }
}
