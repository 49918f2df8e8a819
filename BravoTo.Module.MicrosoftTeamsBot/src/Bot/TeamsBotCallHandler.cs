using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Graph.Communications.Calls.Media;
using Microsoft.Graph.Communications.Common.Telemetry;
using Microsoft.Graph.Communications.Resources;
using Microsoft.Graph.Models;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using Microsoft.Skype.Bots.Media;
using Serilog;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{

    /// <summary>
    /// Handles one call: creates the media stream when the call reaches Established, forwards media
    /// events tagged with the call id, follows the dominant speaker's video and calls
    /// KeepAliveAsync from the base timer every 15 minutes.
    /// </summary>
    public class TeamsBotCallHandler : TimingEventHandler
    {
        private readonly ILogger _logger;
        private readonly bool _useMedia;
        private TeamsBotMediaStream _botMedia;
        private bool _receiveHighResVideo;
        /// <summary>
        /// Source id of the video being received; 0 means no subscription, which is why
        /// RemoveVideoSubscription resets it to 0.
        /// </summary>
        private uint _currentMsi;

        /// <summary>
        /// Gets the communications call.
        /// </summary>
        /// <value>The call.</value>
        public ICall Call { get; }

        /// <summary>
        /// Should the bot answer this call?
        /// </summary>
        public bool AnswerRequested { get; set; }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="call">Underlying call.</param>
        /// <param name="logger">Logger.</param>
        public TeamsBotCallHandler(ICall call, ILogger logger, bool useMedia = true) : base(TimeSpan.FromMinutes(15), new GraphLogger(null))
        {
            // Enriches every log entry with the call and scenario ids; Call itself is dereferenced
            // below, so a null call still fails in this constructor.
            this._logger = logger.ForContext("CallId", call?.Id).ForContext("ScenarioId", call?.ScenarioId);
            _useMedia = useMedia;
            this.Call = call;
            this.Call.OnUpdated += this.OnCallUpdated;
            this.Call.Participants.OnUpdated += this.OnParticipantsUpdated;
        }

        /// <summary>
        /// Event raised when teams call status has changed.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate ConnectionEstablished;

        /// <summary>
        /// Event raised when audio received from Teams Bot.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsAudioReceivedDelegate AudioReceived;

        /// <summary>
        /// Event raised when video received from Teams Bot.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;

        /// <summary>
        /// Event raised when a key frame is requested for Teams Bot.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;

        /// <summary>
        /// Event raised when a media stream failure occurs.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate MediaStreamFailure;

        /// <summary>
        /// Serializes updates to _currentMsi and the matching subscribe or unsubscribe, since
        /// participant, speaker and caller events can run on different threads.
        /// </summary>
        private readonly object _subscriptionLock = new object();


        /// <summary>
        /// Detaches every handler this class attached so no event reaches a disposed handler, then
        /// disposes and clears the media stream, which makes the send and stats methods no-ops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            this.Call.OnUpdated -= this.OnCallUpdated;
            this.Call.Participants.OnUpdated -= this.OnParticipantsUpdated;
            foreach (var participant in this.Call.Participants)
            {
                participant.OnUpdated -= this.OnParticipantUpdated;
            }
            if (_botMedia != null)
            {
                this._botMedia.AudioReceived -= this.OnAudioReceived;
                this._botMedia.VideoReceived -= this.OnVideoReceived;
                this._botMedia.VideoKeyFrameNeeded-= this.OnVideoKeyFrameNeeded;
                this._botMedia.MediaStreamFailure-= this.OnMediaStreamFailure;
                this._botMedia.Dispose();
                _botMedia = null;
            }
            // The dominant speaker handler is attached only when media was created, and removing a
            // handler that is not attached has no effect.
            var localMediaSession = this.Call.GetLocalMediaSession();
            if (localMediaSession?.AudioSocket != null)
            {
                localMediaSession.AudioSocket.DominantSpeakerChanged -= this.OnDominantSpeakerChanged;
            }
        }

        /// <summary>
        /// Send audio to subscribing Teams audio source.
        /// </summary>
        /// <param name="pcm">PCM audio buffer</param>
        public void SendAudio(short[] pcm)
        {
            // Does nothing until the call is established with media enabled, or after disposal.
            _botMedia?.SendAudio(pcm);
        }

        /// <summary>
        /// Send video to subscribing Teams video source.
        /// </summary>
        /// <param name="data">pointer to video frame buffer</param>
        /// <param name="length">length of video buffer in bytes</param>
        ///<param name="format"> Format (resolution) of video frame </param>
        /// <param name="timeStamp"> timestamp for this frame (in seconds) </param>
        public void SendVideo(IntPtr data, Int64 length, VideoFormat format, Int64 timeStamp)
        {
            _botMedia?.SendVideo(data, length, format, timeStamp, 0);
        }

        public void RequestKeyFrame()
        {
            _botMedia?.RequestKeyFrame(0);
        }

        /// <summary>
        /// Changes the resolution for later subscriptions and re-subscribes the current source
        /// right away; with no tracked source it asks the video socket directly.
        /// </summary>
        public void ReceiveHighResolutionVideo(bool set)
        {
            _receiveHighResVideo = set;
            if (_currentMsi > 0)
            {
                CreateVideoSubscription(_currentMsi);
            }
            else
            {
                var videoSocket = this.Call?.GetLocalMediaSession()?.VideoSocket;
                if (videoSocket != null)
                {
                    // True asks for 1080p and false for 180p, matching CreateVideoSubscription.
                    var mediaQuality = set ? VideoResolution.HD1080p : VideoResolution.SD180p;
                    // Subscription failures here are swallowed so a resolution change never throws
                    // to the caller.
                    try
                    {
                        videoSocket.Subscribe(mediaQuality);
                    }
                    catch
                    {
                    }

                }
            }
        }

        public AudioQualityOfExperienceData GetAudioStats()
        {
            return _botMedia?.GetAudioStats();
        }

        public VideoQualityOfExperienceData GetVideoStats()
        {
            return _botMedia?.GetVideoStats();
        }

        /// <summary>
        /// Called by the base timer to keep the call from timing out.
        /// </summary>
        protected override Task TimeElapsedAsync(ElapsedEventArgs args)
        {
            return this.Call.KeepAliveAsync();
        }

        /// <summary>
        /// Subscribe to video and VBSS streams for a particular participant.
        /// </summary>
        private void SubscribeToParticipantVideoAndVbss(IParticipant participant, bool forceSubscribe = false)
        {
            MediaStream videoMediaStream;
            if (ParticipantCanSendVideo(participant, out videoMediaStream))
            {
                // Throws if SourceId is not a decimal unsigned integer.
                var msi = uint.Parse(videoMediaStream.SourceId);
                CreateVideoSubscription(msi);
            }
        }

        /// <summary>
        /// Only one video source is followed: each new subscription replaces _currentMsi.
        /// </summary>
        private void CreateVideoSubscription(uint msi)
        {
            lock (_subscriptionLock)
            {
                _currentMsi = msi;
                var videoResolution = _receiveHighResVideo ? VideoResolution.HD1080p : VideoResolution.SD180p;
                _botMedia?.SubscribeToVideo(Microsoft.Skype.Bots.Media.MediaType.Video, msi, videoResolution, 0);
            }
        }

        private void UnsubscribeFromParticipantVideo(IParticipant participant)
        {
            MediaStream videoMediaStream;
            if (ParticipantCanSendVideo(participant, out videoMediaStream))
            {
                var msi = uint.Parse(videoMediaStream.SourceId);
                _logger.Debug("Unsubscribe from participant video. Participant={ParticipantId}, msi={Msi}.", participant.Id, msi);
                RemoveVideoSubscription(msi);
            }
        }

        private void RemoveVideoSubscription(uint msi)
        {
            lock (_subscriptionLock)
            {
                // Only the source being followed is unsubscribed; removing any other participant
                // leaves the current video alone.
                if (_currentMsi.Equals(msi))
                {
                    _botMedia?.UnsubscribeFromVideo(Microsoft.Skype.Bots.Media.MediaType.Video, 0);
                    _currentMsi = 0;
                }
            }
        }

        /// <summary>
        /// Check if a participant is sending audio and video.
        /// </summary>
        private static bool ParticipantCanSendVideo(IParticipant participant, out MediaStream videoMediaStream)
        {
            // Takes the first video stream the participant can send (SendReceive or SendOnly);
            // ReceiveOnly or inactive streams do not count.
            videoMediaStream = participant?.Resource
                ?.MediaStreams
                ?.FirstOrDefault(s => s.MediaType == Modality.Video
                                      && (s.Direction == MediaDirection.SendReceive || s.Direction == MediaDirection.SendOnly)
                );

            return videoMediaStream != null;
        }

        /// <summary>
        /// Check if the participant's identity is a user.  
        /// In Teams, the identity setter might not be set for an anonymous user.
        /// </summary>
        private static bool ParticipantIsUser(IParticipant participant)
        {
            return participant?.Resource?.Info?.Identity?.User != null;
        }

        /// <summary>
        /// Check if dominant speaker msi is available.
        /// </summary>
        private bool DominantSpeakerAvailable(DominantSpeakerChangedEventArgs e)
        {
            // uint.MaxValue marks that there is no dominant speaker.
            return (e.CurrentDominantSpeaker != uint.MaxValue);
        }


        /// <summary>
        /// Get participant from MSI.
        /// </summary>
        private IParticipant GetParticipantFromMSI(uint msi)
        {
            // Lobby participants are skipped; SingleOrDefault throws if two admitted participants
            // share the source id.
            return this.Call?.Participants?.SingleOrDefault(p => (p.Resource.IsInLobby == false) && p.Resource.MediaStreams.Any(m => m.SourceId == msi.ToString()));
        }

        #region Event Handlers
        private void OnCallUpdated(ICall sender, ResourceEventArgs<global::Microsoft.Graph.Models.Call> args)
        {
            _logger.Debug("Teams call updated. Old state: {OldState}, New state: {NewState}.", args.OldResource.State, args.NewResource.State);

            // Taken before the state checks because both the setup and the termination branch need
            // it.
            var localMediaSession = this.Call.GetLocalMediaSession();

            if (args.OldResource.State != args.NewResource.State)
            {
                // Only the Establishing to Established step builds media, and only once, because
                // _botMedia is checked for null first.
                if (args.NewResource.State == CallState.Established && args.OldResource.State == CallState.Establishing)
                {
                    // for bot call establishment it is useful to have a state-based gateway.
                    // since the media session is not shared, we can create the media lib player here, remove the lock object and
                    // not risk having multiple media sessions/players
                    if (_useMedia)
                    {
                        try
                        {
                            if (_botMedia == null)
                            {
                                _botMedia = new TeamsBotMediaStream(localMediaSession, this._logger);
                                _botMedia.AudioReceived += this.OnAudioReceived;
                                _botMedia.VideoReceived += this.OnVideoReceived;
                                _botMedia.VideoKeyFrameNeeded += this.OnVideoKeyFrameNeeded;
                                _botMedia.MediaStreamFailure += this.OnMediaStreamFailure;

                                if (localMediaSession.AudioSocket != null)
                                {
                                    localMediaSession.AudioSocket.DominantSpeakerChanged += this.OnDominantSpeakerChanged;
                                }
                            }

                            // Raised even when _botMedia already existed; it is not raised when
                            // media is disabled or creation throws.
                            this.ConnectionEstablished?.Invoke(sender.Id);
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged instead of rethrown so a media setup failure does
                            // not break the call's update event.
                            this._logger.Error(ex, "Error on creating media session for bot.");
                        }
                    }
                }
            }

            if (args.OldResource.State != args.NewResource.State)
            {
                // On Terminated the speaker handler is removed, but the media stream stays until
                // Dispose.
                if (args.NewResource.State == CallState.Terminated)
                {
                    if (localMediaSession?.AudioSocket != null)
                    {
                        localMediaSession.AudioSocket.DominantSpeakerChanged -= this.OnDominantSpeakerChanged;
                    }
                }
            }
        }

        private void OnAudioReceived(short[] audioData, long timeStamp)
        {
            this.AudioReceived?.Invoke(this.Call.Id, audioData, timeStamp);
        }

        private void OnVideoReceived(VideoReceivedEventArgs eventArgs)
        {
            this.VideoReceived?.Invoke(this.Call.Id, eventArgs);
        }

        private void OnVideoKeyFrameNeeded(int socketId)
        {
            this.VideoKeyFrameNeeded?.Invoke(this.Call.Id);
        }

        private void OnMediaStreamFailure()
        {
            MediaStreamFailure?.Invoke(this.Call.Id);
        }

        /// <summary>
        /// Track updates for participants in the call.
        /// </summary>
        private void OnParticipantsUpdated(IParticipantCollection sender, CollectionEventArgs<IParticipant> e)
        {
            // Only identified users are tracked; anonymous or application participants get no
            // update handler and no video subscription.
            foreach (var p in e.AddedResources)
            {
                _logger.Debug("Participant {ParticipantId} added to Teams call.", p.Id);
                if (ParticipantIsUser(p))
                {
                    p.OnUpdated += this.OnParticipantUpdated;
                    SubscribeToParticipantVideoAndVbss(p, true);
                }
            }

            foreach (var p in e.RemovedResources)
            {
                _logger.Debug("Participant {ParticipantId} removed from Teams call.", p.Id);
                if (ParticipantIsUser(p))
                {
                    p.OnUpdated -= this.OnParticipantUpdated;
                    UnsubscribeFromParticipantVideo(p);
                }
            }
        }

        /// <summary>
        /// Track updates for participants in the call.
        /// Subscribe to video when a participant indicates availability to send video.
        /// </summary>
        private void OnParticipantUpdated(IParticipant sender, ResourceEventArgs<Participant> args)
        {
            _logger.Debug("Participant {ParticipantId} updated.", sender.Id);
            // Every update re-subscribes, so whichever participant last updated with sendable
            // video becomes the followed source.
            SubscribeToParticipantVideoAndVbss(sender, true);
        }

        /// <summary>
        /// Subscribe to video for new dominant speaker.
        /// </summary>
        private void OnDominantSpeakerChanged(object sender, DominantSpeakerChangedEventArgs e)
        {
            _logger.Debug("Dominant speaker of Teams call  changed (msi: {Msi}).", e.CurrentDominantSpeaker);
            if (DominantSpeakerAvailable(e))
            {
                var participantMsi = e.CurrentDominantSpeaker;
                var participant = this.GetParticipantFromMSI(participantMsi);
                // Also false when no admitted participant matches the source id.
                if (ParticipantIsUser(participant))
                {
                    //subscribe for dominant speaker
                    _logger.Debug("Set subscription for new dominant speaker. msi: {Msi}.", participantMsi);
                    SubscribeToParticipantVideoAndVbss(participant, true);
                }
            }
        }

        #endregion
    }
}
