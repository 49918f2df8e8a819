/*
 * Declares the delegate signatures for call, media and key-frame events, each taking the call's id
 * first so that one subscriber can tell several calls apart.
 */
using BravoTo.Module.MicrosoftTeamsBot.Models;
using Microsoft.Graph.Models;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    public class TeamsBotFunctionDelegates
    {
        public delegate void TeamsCallUpdateDelegate(string callId);
        public delegate void TeamsCallEndedDelegate(string callId, ResultInfo resultInfo);
        /// <summary>
        /// Audio arrives as an array of 16-bit samples plus a timestamp.
        /// </summary>
        public delegate void TeamsAudioReceivedDelegate(string callId, short[] audioData, long timeStamp);
        public delegate void TeamsVideoReceivedDelegate(string callId, VideoReceivedEventArgs eventArgs);
        public delegate void TeamsVideoKeyFrameNeededDelegate(string callid);
    }
}
