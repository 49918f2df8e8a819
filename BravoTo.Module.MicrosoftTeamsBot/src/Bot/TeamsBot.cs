/*
 * Wraps a Microsoft Graph communications client so the bot can place, answer, reject and end Teams
 * calls, join online meetings, and move audio and video for each call. Initialize builds the
 * client with app credentials, the callback URI and media platform settings, then subscribes to
 * notification failures and to updates of the call collection. Callback requests must be handed to
 * ProcessIncomingRequestAsync, which feeds them to the client. OnUpdatedCalls creates a
 * TeamsBotCallHandler for each added call, keyed by call id, and forwards its events to this bot's
 * public events; it detaches and disposes the handler when the call is removed. Call-control and
 * media methods look the handler up by id and return false, an empty string or null, or do
 * nothing, when no handler exists. TerminateAsync tears the client down, after which IsInitialized
 * returns false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BravoTo.Module.MicrosoftTeamsBot.Authentication;
using BravoTo.Module.MicrosoftTeamsBot.Helpers;
using BravoTo.Module.MicrosoftTeamsBot.Logging;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Client;
using Microsoft.Graph.Communications.Client.Authentication;
using Microsoft.Graph.Communications.Common.Telemetry;
using Microsoft.Graph.Communications.Core.Notifications;
using Microsoft.Graph.Contracts;
using Microsoft.Skype.Bots.Media;
using Serilog;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    using Microsoft.Graph.Communications.Calls;
    using Microsoft.Graph.Communications.Calls.Media;
    using Microsoft.Graph.Models;

    /// <summary>
    /// The base class receives a fresh GraphLogger, exposed as the GraphLogger property, which is
    /// shared with the client builder, the authentication provider and the optional Serilog
    /// observer.
    /// </summary>
    public class TeamsBot : Microsoft.Graph.Communications.Common.ObjectRootDisposable, ITeamsBot
    {
        #region Private members

        /// <summary>
        /// The bot name.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Should internal media logs be added too.
        /// </summary>
        private readonly bool _addInternalMediaLogs = false;

        /// <summary>
        /// The calling callback uri that is used for communication between the bot and Microsoft teams services.
        /// </summary>
        private readonly Uri _callingCallbackUri;

        /// <summary>
        /// The communications client.
        /// </summary>
        private ICommunicationsClient _commClient;

        #endregion
        #region Public members

        /// <inheritdoc/>
        public TeamsBotOptions BotOptions { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Each call lifecycle event passes only the call id; per-call state is reached through the
        /// methods below using that id.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate IncomingCall;
        public event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate OutgoingCallCreated;
        public event TeamsBotFunctionDelegates.TeamsCallUpdateDelegate CallConnectionEstablished;
        /// <summary>
        /// Raised from OnUpdatedCalls for every call removed from the client's call collection,
        /// together with the call's result info.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsCallEndedDelegate TerminatedCall;

        /// <summary>
        /// These media events are not raised directly by this class; their current delegates are
        /// copied onto each call handler when the handler is created.
        /// </summary>
        public event TeamsBotFunctionDelegates.TeamsAudioReceivedDelegate AudioReceived;
        public event TeamsBotFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        public event TeamsBotFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;

        #endregion
        #region Private members

        /// <summary>
        /// The call handlers.
        /// </summary>
        private readonly ConcurrentDictionary<string, TeamsBotCallHandler> _callHandlers = new ConcurrentDictionary<string, TeamsBotCallHandler>();

        #endregion

        /// <inheritdoc/>
        public TeamsBot(string name, TeamsBotOptions options, string incomingCallRequestRoute, ILogger logger, bool addInternalTeamsLogs = false, bool addInternalMediaLogs = false)
            : base(new GraphLogger())
        {
            // The route is resolved against BotBaseUrl with standard Uri rules, so the base's last
            // path segment is replaced unless the base ends with a slash.
            _name = name;
            _logger = logger;
            _addInternalMediaLogs = addInternalMediaLogs;
            _callingCallbackUri = new Uri(options.BotBaseUrl, incomingCallRequestRoute);
            BotOptions = options;

            // When enabled, the observer receives the Graph SDK's internal log entries and writes
            // them to the Serilog logger.
            if (addInternalTeamsLogs)
            {
                var teamsBotLogger = new SerilogGraphLoggerObserver(logger);
                GraphLogger.Subscribe(teamsBotLogger);
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // Only base disposal runs here; the communications client is shut down by
            // TerminateAsync, not by Dispose.
            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        public async Task TerminateAsync()
        {
            // Does nothing before Initialize or after a previous termination, so a second call is
            // a no-op.
            if (_commClient != null)
            {
                // Handlers are detached first so updates raised while the client shuts down no
                // longer reach OnUpdatedCalls or the bot's events.
                _commClient.OnNotificationException -= OnClientNotificationException;
                _commClient.Calls().OnUpdated -= OnUpdatedCalls;

                var terminatedSuccessful = false;

                try
                {
                    // Waits up to seven seconds; a false result and an exception are both reported
                    // below as "with errors".
                    terminatedSuccessful = await _commClient.TerminateAsync(TimeSpan.FromSeconds(7));
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Terminate Teams bot.");
                }

                // The client is disposed and cleared whatever the termination result, which makes
                // IsInitialized false and makes ProcessIncomingRequestAsync answer 404.
                _commClient.Dispose();
                _commClient = null;

                _logger.Debug("Microsoft Graph communications client terminated {Result}.", terminatedSuccessful ? "successfully" : "with errors");
            }
        }

        /// <inheritdoc/>
        public async Task Initialize()
        {
            // The builder, the authentication provider and the media settings all take the same
            // app id from BotOptions.
            var builder = new CommunicationsClientBuilder(_name, BotOptions.AppId, GraphLogger);

            var authProvider =
                new AuthenticationProvider(_name, BotOptions.AppId, BotOptions.AppSecret, BotOptions.TenantId,
                    GraphLogger);

            var graphServiceBaseUri = new Uri("https://graph.microsoft.com/v1.0");

            try
            {
                // The notification URL is the callback URI built in the constructor; the service
                // posts call notifications there, and those requests must reach
                // ProcessIncomingRequestAsync.
                builder
                    .SetAuthenticationProvider(authProvider)
                    .SetNotificationUrl(_callingCallbackUri)
                    .SetServiceBaseUrl(graphServiceBaseUri)
                    .SetMediaPlatformSettings(CreateMediaPlatformSettings(BotOptions, BotOptions.AppId));

                // Event handlers are attached only after Build succeeds, so a failed build leaves
                // nothing subscribed.
                _commClient = builder.Build();
                _commClient.OnNotificationException += OnClientNotificationException;
                _commClient.Calls().OnUpdated += OnUpdatedCalls;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Something went wrong while creating the Teams bot.");
                // If Build threw, _commClient is still null and TerminateAsync does nothing; the
                // exception is then rethrown to the caller.
                await TerminateAsync();
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task<HttpResponseMessage> ProcessIncomingRequestAsync(HttpRequestMessage request)
        {
            // Check the request object is valid
            if (request == null || _commClient == null)
            {
                // The same 404 answers both a null request and a bot that is not initialized.
                _logger.Debug("Unable to process incoming request.");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Process the incoming notification
            return await _commClient.ProcessNotificationAsync(request).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public bool IsInitialized()
        {
            // True from a successful Initialize until TerminateAsync clears the client.
            return _commClient != null;
        }

        /// <inheritdoc/>
        public ICallCollection Calls()
        {
            // Returns null when the client is not initialized.
            return _commClient?.Calls();
        }

        /// <inheritdoc/>
        public async Task<string> CreateCallAsync(string userId)
        {
            // A new scenario id per call attempt, passed to AddAsync and written to the failure
            // log for correlation.
            var scenarioId = Guid.NewGuid();

            ILocalMediaSession mediaSession;
            try
            {
                // Building the media session needs the initialized client; any failure here ends
                // the attempt with an empty string.
                mediaSession = CreateLocalMediaSession();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to create local media session for Teams bot.");

                // Callers detect failure by the empty string, never by an exception.
                return "";
            }

            // A single target, identified only by the given user id.
            var participants = new List<InvitationParticipantInfo>()
            {
                new InvitationParticipantInfo
                {
                    Identity = new IdentitySet
                    {
                        User = new Identity
                        {
                            Id = userId
                        }
                    }
                }
            };

            // The call carries the bot's callback URI and tenant so notifications for it come back
            // to this bot.
            var call = new Call
            {
                CallbackUri = _callingCallbackUri.ToString(),
                Targets = participants,
                TenantId = BotOptions.TenantId,
                Direction = CallDirection.Outgoing
            };

            var logger = _logger.ForContext("UserId", userId);
                
            logger.Debug("Try to create Teams call.");

            try
            {
                // The returned id is the key that OnUpdatedCalls uses for the handler it creates
                // when the collection reports this call as added.
                var statefulCall = 
                    await _commClient.Calls().AddAsync(call, mediaSession, false, scenarioId)
                        .ConfigureAwait(false);

                return statefulCall.Id;
            }
            catch (Exception e)
            {
                // The log adds the media platform's current health to help tell media startup
                // problems from signalling errors.
                logger
                    .ForContext("CallId", call?.Id)
                    .ForContext("ScenarioId", scenarioId)
                    .Error(e, "Create Teams call (Mediaplatform CurrentHealth={CurrentHealth}): {Message}", MediaPlatform.CurrentHealth, e.Message);
            }

            return "";
        }

        /// <inheritdoc/>
        public async Task<bool> AnswerCallAsync(string callId)
        {
            // Only calls that have a handler and are still in the Incoming state can be answered;
            // every other case returns false.
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                var call = callHandler.Call;
                if (call.Resource.State == CallState.Incoming)
                {
                    var logger = _logger
                        .ForContext("CallId", callId)
                        .ForContext("ScenarioId", callHandler.Call?.ScenarioId);

                    ILocalMediaSession mediaSession;
                    // A call id that parses as a GUID becomes the media session id, otherwise the
                    // parameterless default is passed through.
                    mediaSession = Guid.TryParse(callId, out var guid)
                        ? CreateLocalMediaSession(guid)
                        : CreateLocalMediaSession();

                    logger.Debug("Try to answer Teams call.");

                    try
                    {
                        // Set before awaiting, and left set even if answering throws, so
                        // DropCallAsync knows an answer was attempted and will not try to reject.
                        callHandler.AnswerRequested = true;

                        await call.AnswerAsync(mediaSession, new IncomingCallOptions(), _callingCallbackUri.ToString(), callHandler.Call.ScenarioId)
                            .ConfigureAwait(false);

                        return true;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Answer Teams call: {Message}", e.Message);
                    }
                }
            }

            return false;
        }

        /// <inheritdoc/>
        public async Task<bool> RejectCallAsync(string callId, RejectReason? rejectReason = null)
        {
            // Rejection, like answering, applies only to calls with a handler that are still
            // Incoming.
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                var call = callHandler.Call;
                if (call.Resource.State == CallState.Incoming)
                {
                    _logger
                        .ForContext("CallId", callId)
                        .ForContext("ScenarioId", callHandler.Call?.ScenarioId)
                        .Debug("Try to reject Teams call.");

                    try
                    {
                        // A null reason is passed through unchanged.
                        await call.RejectAsync(rejectReason, _callingCallbackUri.ToString())
                            .ConfigureAwait(false);

                        return true;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Reject Teams call: {Message}", e.Message);
                    }
                }
            }

            return false;
        }

        /// <inheritdoc/>
        public async Task<bool> HangUpCallAsync(string callId)
        {
            // Hang-up covers Establishing, Established and Hold; other states, or an unknown id,
            // return false without contacting the service.
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                var call = callHandler.Call;
                if (call.Resource.State == CallState.Establishing ||
                    call.Resource.State == CallState.Established ||
                    call.Resource.State == CallState.Hold)
                {
                    var logger = _logger
                        .ForContext("CallId", callId)
                        .ForContext("ScenarioId", callHandler.Call?.ScenarioId);

                    logger.Debug("Try to hang up Teams call.");

                    try
                    {
                        await call.DeleteAsync()
                            .ConfigureAwait(false);

                        return true;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Delete Teams call: {Message}", e.Message);

                        // After a failed delete the call is force-removed from the client's
                        // collection, yet the method still returns false.
                        if (_commClient.Calls().TryForceRemove(callId, out var _))
                        {
                            logger.Debug("Call {CallId} forced to remove.", callId);
                        }
                    }
                }
            }

            return false;
        }

        /// <inheritdoc/>
        public async Task<bool> DropCallAsync(string callId)
        {
            // Chooses how to end a call from its state and from whether an answer was already
            // requested.
            var retVal = false;

            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                var call = callHandler.Call;

                // Example: Incoming with no answer requested tries RejectCallAsync first; if that
                // returns false, or if an answer was already requested, the call is answered and
                // then deleted instead.
                if (call.Resource.State == CallState.Incoming)
                {
                    retVal = !callHandler.AnswerRequested;
                    if (retVal)
                        retVal = await RejectCallAsync(callId);

                    if (!retVal)
                        retVal = await AnswerAndHangUpCallAsync(callHandler);
                }
                else if (call.Resource.State == CallState.Establishing ||
                         call.Resource.State == CallState.Established ||
                         call.Resource.State == CallState.Hold)
                    retVal = await HangUpCallAsync(callId);
            }

            return retVal;
        }

        /// <summary>
        /// Ends an incoming call that could not be rejected by answering it, when needed, and then
        /// deleting it.
        /// </summary>
        private async Task<bool> AnswerAndHangUpCallAsync(TeamsBotCallHandler callHandler)
        {
            var call = callHandler.Call;

            var logger = _logger
                .ForContext("CallId", call.Id)
                .ForContext("ScenarioId", call.ScenarioId);

            logger.Information("Teams call could not be rejected - answer and hang up.");

            try
            {
                // When AnswerCallAsync already asked to answer, answering is skipped and the call
                // is deleted straight away.
                if (!callHandler.AnswerRequested)
                {
                    // Marked before answering so a repeated drop does not answer the same call
                    // twice.
                    callHandler.AnswerRequested = true;

                    ILocalMediaSession mediaSession;
                    mediaSession = Guid.TryParse(call.Id, out var guid)
                        ? CreateLocalMediaSession(guid)
                        : CreateLocalMediaSession();

                    await call.AnswerAsync(mediaSession, new IncomingCallOptions(), _callingCallbackUri.ToString(), call.ScenarioId)
                        .ConfigureAwait(false);
                }

                await call.DeleteAsync()
                    .ConfigureAwait(false);

                return true;
            }
            catch (Exception e)
            {
                logger.Warning(e, "Answer and hang up Teams call: {Message}", e.Message);

                // As in HangUpCallAsync, a failure force-removes the call from the collection and
                // the method returns false.
                if (_commClient.Calls().TryForceRemove(call.Id, out var _))
                {
                    logger.Debug("Call {CallId} forced to remove.", call.Id);
                }
            }

            return false;
        }

        /// <inheritdoc/>
        public async Task<string> JoinOnlineMeetingAsync(string joinUrl)
        {
            var scenarioId = Guid.NewGuid();

            // The join URL is split into chat info and meeting info, which the join parameters
            // require.
            var (chatInfo, meetingInfo) = OnlineMeetingHelper.ParseJoinUrl(joinUrl);
            // The tenant comes from the organizer's primary identity when the meeting info names
            // an organizer; otherwise it stays null.
            var tenantId = (meetingInfo as OrganizerMeetingInfo)?.Organizer.GetPrimaryIdentity()?.GetTenantId();

            // This media session is created outside the try block, so an exception here is not
            // caught in this method.
            var mediaSession = CreateLocalMediaSession();

            var joinMeetingParameter = new JoinMeetingParameters(chatInfo, meetingInfo, mediaSession)
            {
                TenantId = tenantId
            };

            var logger = _logger
                .ForContext("JoinUrl", joinUrl)
                .ForContext("ScenarioId", scenarioId);

            logger.Debug("Try to join Teams online meeting.");

            try
            {
                // Returns the new call's id, or an empty string below if joining fails.
                var statefulCall = await _commClient.Calls().AddAsync(joinMeetingParameter, scenarioId).ConfigureAwait(false);
                return statefulCall.Id;
            }
            catch (Exception e)
            {
                logger.Warning(e, "Bot can not join online meeting: {Message}", e.Message);
            }

            return "";
        }

        /// <inheritdoc/>
        public void SendAudio(string callId, short[] pcm)
        {
            // Like the other per-call media methods, an unknown call id is silently ignored.
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                callHandler.SendAudio(pcm);
            }
        }

        /// <inheritdoc/>
        public void SendVideo(string callId, IntPtr data, long length, VideoFormat format, long timeStamp)
        {
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                callHandler.SendVideo(data, length, format, timeStamp);
            }
        }

        /// <inheritdoc/>
        public void RequestVideoKeyFrame(string callId)
        {
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                callHandler?.RequestKeyFrame();
            }
        }

        /// <inheritdoc/>
        public void SubscribeToVideoWithHighResolution(string callId)
        {
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                // Passing true requests high-resolution video; the low-resolution variant below
                // passes false.
                callHandler.ReceiveHighResolutionVideo(true);
            }
        }

        /// <inheritdoc/>
        public void SubscribeToVideoWithLowResolution(string callId)
        {
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                callHandler.ReceiveHighResolutionVideo(false);
            }
        }

        /// <inheritdoc/>
        public AudioQualityOfExperienceData GetAudioStats(string callId)
        {
            // Returns null when no handler exists for the id.
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                return callHandler.GetAudioStats();
            }

            return null;
        }

        /// <inheritdoc/>
        public VideoQualityOfExperienceData GetVideoStats(string callId)
        {
            if (_callHandlers.TryGetValue(callId, out var callHandler))
            {
                return callHandler.GetVideoStats();
            }

            return null;
        }

        #region Private methods

        /// <summary>
        /// Create local media session.
        /// </summary>
        /// <param name="mediaSessionId">The mediaSessionId.</param>
        /// <returns>The <see cref="ILocalMediaSession"/>.</returns>
        /// <exception cref="Exception">A delegate callback throws an exception.</exception>
        private ILocalMediaSession CreateLocalMediaSession(Guid mediaSessionId = default)
        {
            // Audio is both sent and received; Pcm16K is 16 kHz, 16-bit PCM.
            var audioSocketSettings = new AudioSocketSettings
            {
                StreamDirections = StreamDirection.Sendrecv,
                SupportedAudioFormat = AudioFormat.Pcm16K
            };
            
            // Received video arrives as NV12, and the list advertises the NV12 and YUY2 sizes and
            // frame rates the bot can send.
            var videoSocketSettings = new VideoSocketSettings
            {
                StreamDirections = StreamDirection.Sendrecv,
                ReceiveColorFormat = VideoColorFormat.NV12,
                SupportedSendVideoFormats =
                    new List<VideoFormat>
                    {
                        VideoFormat.NV12_320x180_15Fps,
                        VideoFormat.NV12_640x360_15Fps,
                        VideoFormat.NV12_640x360_30Fps,
                        VideoFormat.NV12_960x540_30Fps,
                        VideoFormat.NV12_1280x720_15Fps,
                        VideoFormat.NV12_1280x720_30Fps,
                        VideoFormat.NV12_1920x1080_15Fps,
                        VideoFormat.NV12_1920x1080_30Fps,
                        VideoFormat.Yuy2_640x360_15Fps,
                        VideoFormat.Yuy2_640x360_30Fps,
                        VideoFormat.Yuy2_1280x720_15Fps,
                        VideoFormat.Yuy2_1280x720_30Fps,
                        VideoFormat.Yuy2_1920x1080_15Fps,
                        VideoFormat.Yuy2_1920x1080_30Fps
                    }
            };

            // Needs the initialized client; the given session id, or the default, is handed to
            // CreateMediaSession.
            return _commClient.CreateMediaSession(audioSocketSettings, videoSocketSettings, mediaSessionId: mediaSessionId);
        }

        /// <summary>
        /// Create media platform settings.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="appId">The appId.</param>
        /// <returns>The <see cref="MediaPlatformSettings"/>.</returns>
        private MediaPlatformSettings CreateMediaPlatformSettings(TeamsBotOptions options, string appId)
        {
            // The certificate thumbprint, the internal and public ports and the service FQDN all
            // come from the options, while the instance binds to any local IP address.
            return new MediaPlatformSettings
            {
                ApplicationId = appId,
                MediaPlatformInstanceSettings = new MediaPlatformInstanceSettings
                {
                    CertificateThumbprint = options.Certificate,
                    InstanceInternalPort = options.MediaInstanceInternalPort,
                    InstancePublicPort = options.MediaInstancePublicPort,
                    InstancePublicIPAddress = IPAddress.Any,
                    ServiceFqdn = options.MediaServiceFqdn
                },
                MediaPlatformLogger = _addInternalMediaLogs ? new SerilogMediaPlatformLogger(_logger) : null
            };
        }

        /// <summary>
        /// Keeps _callHandlers in step with the client's call collection and turns collection
        /// changes into the bot's call events.
        /// </summary>
        private void OnUpdatedCalls(ICallCollection sender, Microsoft.Graph.Communications.Resources.CollectionEventArgs<Microsoft.Graph.Communications.Calls.ICall> args)
        {
            foreach (var call in args.AddedResources)
            {
                if (call != null)
                {
                    var callHandler = new TeamsBotCallHandler(call, _logger, true);
                    // The indexer adds a handler, or replaces the entry when the same id is
                    // already present.
                    _callHandlers[call.Id] = callHandler;
                    // += copies each bot event's current delegate, so subscribers added to the bot
                    // later do not receive events for calls that already have a handler.
                    callHandler.ConnectionEstablished += CallConnectionEstablished;
                    callHandler.AudioReceived += AudioReceived;
                    callHandler.VideoReceived += VideoReceived;
                    callHandler.VideoKeyFrameNeeded += VideoKeyFrameNeeded;
                    callHandler.MediaStreamFailure += OnMediaStreamFailure;

                    // Example: an incoming call raises IncomingCall; an outgoing call that lacks
                    // chat or meeting info raises OutgoingCallCreated; a meeting join that has
                    // both raises neither.
                    if (call.Resource.Direction == CallDirection.Incoming)
                    {
                        IncomingCall?.Invoke(call.Id);
                    }
                    else if (call.Resource.Direction == CallDirection.Outgoing)
                    {
                        if ((call.Resource.ChatInfo == null) || (call.Resource.MeetingInfo == null))
                        {
                            OutgoingCallCreated?.Invoke(call.Id);
                        }
                    }
                }
            }

            foreach (var call in args.RemovedResources)
            {
                if (call != null)
                {
                    // Only an id still in the dictionary is detached and disposed, so a repeated
                    // removal does nothing to handlers.
                    if (_callHandlers.TryRemove(call.Id, out var callHandler))
                    {
                        callHandler.ConnectionEstablished -= CallConnectionEstablished;
                        callHandler.AudioReceived -= AudioReceived;
                        callHandler.VideoReceived -= VideoReceived;
                        callHandler.VideoKeyFrameNeeded -= VideoKeyFrameNeeded;
                        callHandler.MediaStreamFailure -= OnMediaStreamFailure;

                        callHandler?.Dispose();
                        callHandler = null;
                    }
                }

                // Raised for each removed call even when no handler was found for it.
                TerminatedCall?.Invoke(call.Id, call.Resource.ResultInfo);
            }
        }

        /// <summary>
        /// Media stream failures are only logged; the call is left as it is.
        /// </summary>
        private void OnMediaStreamFailure(string callId)
        {
            _logger
                .ForContext("CallId", callId)
                .Warning("Media stream failure occurred for Teams call.");
        }

        /// <summary>
        /// Handle client notification exceptions.
        /// </summary>
        /// <param name="obj">The object.</param>
        private void OnClientNotificationException(FailedNotificationEventArgs obj)
        {
            // Notification processing failures are logged at Information level with the resource
            // URL and scenario id, and are not rethrown.
            _logger
                .ForContext("ResourceUrl", obj.Notification.Notification.ResourceUrl)
                .ForContext("ScenarioId", obj.Notification.ScenarioId)
                .Information(obj.Exception, "Teams client notification exception: {Message}", obj.Exception.Message);
        }

        #endregion
    }
}
