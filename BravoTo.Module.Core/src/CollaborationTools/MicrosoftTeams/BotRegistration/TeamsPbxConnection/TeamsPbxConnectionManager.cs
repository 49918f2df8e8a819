/*
 * Pairs each PBX client call with one Teams bot call in a shared call table keyed by the PBX
 * client's id, and relays audio, video and hang-ups between the two sides. A PBX call to a mail
 * target starts an outgoing Teams call, and the PBX side is only answered once Teams reports the
 * connection. A Teams call rings an available PBX account, moves on to further accounts when one
 * fails, and is dropped if not answered within a ring limit that carries over to quick re-offers
 * from the same caller. Teams video goes out over NDI when licensed and is also raised as an
 * event, while NDI on-air changes switch the Teams call between high and low video quality.
 * Dispose undoes the subscriptions made in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.MicrosoftTeamsBot.Bot;
using BravoTo.Module.MicrosoftTeamsBot.Helpers;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using BravoTo.Modules.GraphApiInterface;
using BravoTo.Modules.GraphApiInterface.Models;
using Microsoft.Graph.Models;
using Serilog;
using CallEndedReason = BravoTo.Module.Core.Models.CallEndedReason;
using VideoFormat = BravoTo.Module.Core.Models.VideoFormat;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration.TeamsPbxConnection
{
    public class TeamsPbxConnectionManager : IDisposable
    {
        /// <summary>
        /// Raised with the account index after the Teams side connects and the caller or meeting
        /// details have been fetched from Graph.
        /// </summary>
        public event Action<int> TeamsCallConnectionEstablished;
        /// <summary>
        /// Raised from the call table's update event, only while the matching PBX client still
        /// exists.
        /// </summary>
        public event Action<int> CallAdded;
        public event Action<int, CallEndedReason> CallRemoved;
        public event TeamsFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        public event TeamsFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;

        /// <summary>
        /// Status codes passed to PbxClients.DropCall: 603 is SIP Decline, used for refusals, and
        /// 500 is SIP Server Internal Error, used when the Teams call could not be created.
        /// </summary>
        private const int DeclineStatusCode = 603;
        private const int ServerErrorStatusCode = 500;

        /// <summary>
        /// Studio number handed to the PBX clients and used for every NDI audio and video send.
        /// </summary>
        private readonly int _studio;
        /// <summary>
        /// Mailbox passed to the Graph meeting lookup when a meeting call connects.
        /// </summary>
        private readonly string _emailForMeetings;
        private readonly IGraphApiClient _graphApiClient;
        private readonly IVideoLicenseState _videoLicenseState;
        private readonly INdiStreamingService _ndiService;
        private readonly ILogger _logger;
        private readonly TeamsPbxDataRateCalculator _dataRateCalculator;
        private readonly TeamsPbxCalls _calls;
        /// <summary>
        /// One buffer is shared by all calls and overwritten on every received Teams frame before
        /// it is sent over NDI.
        /// </summary>
        private readonly VideoBuffer _videoReceiveBuffer;

        /// <summary>
        /// Re-offers that arrive within this window after an unanswered ring keep the original ring start.
        /// </summary>
        private static readonly TimeSpan ReofferWindow = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Caller mail, compared case-insensitively, mapped to the original ring start and the time
        /// the caller was last remembered. GetRingingSince removes an entry once its LastSeenUtc is
        /// older than ReofferWindow.
        /// </summary>
        private readonly ConcurrentDictionary<string, (DateTime RingingSinceUtc, DateTime LastSeenUtc)> _unansweredCallers =
            new ConcurrentDictionary<string, (DateTime RingingSinceUtc, DateTime LastSeenUtc)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Total time an incoming Teams call may ring unanswered, counted from RingingSinceUtc and
        /// not from the latest offer.
        /// </summary>
        internal TimeSpan MaxRingDuration { get; set; } = TimeSpan.FromSeconds(90);

        public TeamsPbxClients PbxClients { get; }

        public TeamsBotHandler TeamsBot { get; }

        /// <summary>
        /// Returns a new array on each read, so callers get a snapshot.
        /// </summary>
        public int[] RegisteredAccounts => PbxClients.GetRegisteredAccounts().ToArray();

        /// <summary>
        /// Lists the account index of every call-table entry whose PBX client is still known.
        /// Entries whose client was removed are skipped.
        /// </summary>
        public int[] CurrentCalls
        {
            get
            {
                List<int> accountIndices = new List<int>();
                foreach (Guid pbxClientId in _calls.GetPbxClientIds())
                {
                    if (PbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient))
                    {
                        accountIndices.Add(pbxClient.AccountIndex);
                    }
                }
                return accountIndices.ToArray();
            }
        }

        /// <summary>
        /// Hooks the NDI sender, the PBX clients and the Teams bot to this manager's handlers. Each
        /// subscription made here has a matching removal in Dispose.
        /// </summary>
        public TeamsPbxConnectionManager(string name, ITeamsBot bot, int studio, string emailForMeetings,
            IGraphApiClient graphApiClient, IVideoLicenseState videoLicenseState,
            INdiStreamingService ndiService, ILogger logger)
        {
            _studio = studio;
            _emailForMeetings = emailForMeetings;
            _graphApiClient = graphApiClient;
            _videoLicenseState = videoLicenseState;
            _ndiService = ndiService;
            _logger = logger;
            _dataRateCalculator = new TeamsPbxDataRateCalculator();
            _videoReceiveBuffer = new VideoBuffer();
            // Teams video is handled as NV12, the same format reported in the event args built in
            // OnTeamsVideoReceived.
            _videoReceiveBuffer.Format = VideoFormat.NV12;

            // Subscription
            _ndiService.Sender.OnAirStateChanged += OnVideoStreamingOnAirStateChanged;
            _ndiService.Sender.KeyFrameRequired += OnVideoStreamingKeyFrameRequired;

            PbxClients = new TeamsPbxClients(_studio, _logger);
            PbxClients.IncomingCall += OnPbxIncomingCall;
            PbxClients.OutgoingCallAnswered += OnPbxOutgoingCallAnswered;
            PbxClients.TargetBusy += OnPbxOutgoingCallFailed;
            PbxClients.CallFailed += OnPbxOutgoingCallFailed;
            PbxClients.CallTerminated += OnPbxCallTerminated;
            PbxClients.AudioReceived += OnPbxAudioReceived;

            TeamsBot = new TeamsBotHandler(bot, graphApiClient, _logger);
            TeamsBot.IncomingCall += OnTeamsIncomingCall;
            TeamsBot.CallConnectionEstablished += OnTeamsCallConnectionEstablished;
            TeamsBot.CallTerminated += OnTeamsCallTerminated;
            TeamsBot.AudioReceived += OnTeamsAudioReived;
            TeamsBot.VideoReceived += OnTeamsVideoReceived;
            TeamsBot.VideoKeyFrameNeeded += OnTeamsVideoKeyFrameNeeded;

            _calls = new TeamsPbxCalls();
            _calls.CallUpdated += OnCallUpdated;
            _calls.CallRemoved += OnCallRemoved;
        }

        /// <summary>
        /// Detaches every constructor subscription, then disposes the PBX clients and the Teams
        /// bot. The call table is only unsubscribed; its entries are not removed.
        /// </summary>
        public void Dispose()
        {
            // Unsubscription
            _ndiService.Sender.OnAirStateChanged -= OnVideoStreamingOnAirStateChanged;
            _ndiService.Sender.KeyFrameRequired -= OnVideoStreamingKeyFrameRequired;

            PbxClients.IncomingCall -= OnPbxIncomingCall;
            PbxClients.OutgoingCallAnswered -= OnPbxOutgoingCallAnswered;
            PbxClients.TargetBusy -= OnPbxOutgoingCallFailed;
            PbxClients.CallFailed -= OnPbxOutgoingCallFailed;
            PbxClients.CallTerminated -= OnPbxCallTerminated;
            PbxClients.AudioReceived -= OnPbxAudioReceived;
            PbxClients.Dispose();

            TeamsBot.IncomingCall -= OnTeamsIncomingCall;
            TeamsBot.CallConnectionEstablished -= OnTeamsCallConnectionEstablished;
            TeamsBot.CallTerminated -= OnTeamsCallTerminated;
            TeamsBot.AudioReceived -= OnTeamsAudioReived;
            TeamsBot.VideoReceived -= OnTeamsVideoReceived;
            TeamsBot.VideoKeyFrameNeeded -= OnTeamsVideoKeyFrameNeeded;
            TeamsBot.Dispose();

            _calls.CallUpdated -= OnCallUpdated;
            _calls.CallRemoved -= OnCallRemoved;
        }

        /// <summary>
        /// Materialised with ToList, so later client changes do not affect the returned sequence.
        /// </summary>
        public IEnumerable<AccountInfo> GetAccountInfos()
        {
            return PbxClients.GetClients().Select(c => new AccountInfo
            {
                AccountIndex = c.AccountIndex,
                DeviceName = c.DeviceName,
                Studios = c.AllStudios
            }).ToList();
        }

        /// <summary>
        /// Picks a display name in this order: the Graph user name (with city), the meeting
        /// subject, the mail or meeting id, and then the source display name. For example, a
        /// meeting joined through JoinMeeting whose Graph lookup has not finished has neither
        /// UserInfo nor MeetingInfo, so the meeting id is shown. The audio and video codec values
        /// are fixed and do not depend on the call.
        /// </summary>
        public IEnumerable<CollaborationServerCallInfo> GetCallInfos()
        {
            List<CollaborationServerCallInfo> callInfos = new List<CollaborationServerCallInfo>();
            // An entry is skipped if its PBX client is gone or its call info disappears between
            // the two lookups.
            foreach (Guid pbxClientId in _calls.GetPbxClientIds())
            {
                if (PbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient) &&
                    _calls.TryGetCallInfo(pbxClientId, out TeamsCallInfo teamsCallInfo))
                {
                    string displayName = "";
                    string city = "";

                    if (teamsCallInfo.UserInfo != null)
                    {
                        displayName = teamsCallInfo.UserInfo.DisplayName;
                        city = teamsCallInfo.UserInfo.City;
                    }
                    else if (teamsCallInfo.MeetingInfo != null)
                    {
                        displayName = teamsCallInfo.MeetingInfo.Subject;
                    }

                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = teamsCallInfo.UserMailOrMeetingId; // Use mail address as fallback
                    }

                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = teamsCallInfo.SourceDisplayName; // For example display name of caller phone
                    }

                    callInfos.Add(new CollaborationServerCallInfo
                    {
                        Tool = CollaborationToolType.TEAMS,
                        AccountIndex = pbxClient.AccountIndex,
                        HybridDeviceName = pbxClient.DeviceName,
                        Studio = _studio,
                        DisplayName = displayName,
                        City = city,
                        AudioCodec = Domain.Enums.GarvidexAudioCodec.G729,
                        VideoCodec = Domain.Enums.GarvidexVideoCodec.H263h
                    });
                }
            }
            return callInfos;
        }

        /// <summary>
        /// Returns false when the bot is not connected, any argument is empty, the account is
        /// unknown, or its client is not registered and available. The join itself is deferred: the
        /// join URL is stored as CallId, and OnPbxOutgoingCallAnswered recognises it as a meeting
        /// URL and joins once the PBX side answers.
        /// </summary>
        public async Task<bool> JoinMeeting(int accountIndex, string meetingId, string joinUrl, string meetingSubject)
        {
            if (!TeamsBot.IsConnected() || string.IsNullOrEmpty(meetingId) || string.IsNullOrEmpty(joinUrl) || string.IsNullOrEmpty(meetingSubject))
            {
                return false;
            }

            if (PbxClients.TryGetClient(accountIndex, out IPbxClient pbxClient))
            {
                _logger.Debug("Join meeting {Meeting} on account {AccountIndex} of device {DeviceName}.", meetingSubject, pbxClient.AccountIndex, pbxClient.DeviceName);
                Guid pbxClientId = pbxClient.Id;
                if (PbxClients.IsClientRegisteredAndAvailable(pbxClientId))
                {
                    if (await PbxClients.CreateCall(pbxClientId, meetingSubject, meetingId))
                    {
                        // CallId holds the join URL only until the join returns the real Teams
                        // call id.
                        TeamsCallInfo teamsCallInfo = new TeamsCallInfo { CallId = joinUrl, UserMailOrMeetingId = meetingId, SourceDisplayName = meetingSubject };
                        if (AddCall(pbxClientId, pbxClient.AccountIndex, teamsCallInfo))
                        {
                            return true;
                        }

                        // The PBX call already exists at this point, so it is declined when the
                        // call table refuses the entry.
                        PbxClients.DropCall(pbxClientId, DeclineStatusCode);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the account has no call.
        /// </summary>
        public void RequestVideoKeyFrame(int accountIndex)
        {
            if (TryGetCallInfo(accountIndex, out TeamsCallInfo teamsCallInfo))
            {
                TeamsBot.RequestVideoKeyFrame(teamsCallInfo.CallId);
            }
        }

        /// <summary>
        /// Frames for an account without a call are silently dropped.
        /// </summary>
        public void SendVideoToTeams(int accountIndex, IntPtr data, long length, Microsoft.Skype.Bots.Media.VideoFormat format, long timeStamp)
        {
            if (PbxClients.TryGetClient(accountIndex, out IPbxClient pbxClient) && _calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo teamsCallInfo))
            {
                string callId = teamsCallInfo.CallId;
                TeamsBot.SendVideo(callId, data, length, format, timeStamp);
            }
        }

        public void RemoveAllPbxClients()
        {
            PbxClients.RemoveAllClients();
        }

        /// <summary>
        /// Replaces the bot's inbound audio rate with the value from the data-rate calculator's
        /// parameterless GetData. The result is null whenever the bot returns null.
        /// </summary>
        public MediaStatistics GetStats()
        {
            MediaStatistics botStats = TeamsBot.GetStats();
            if (botStats?.AudioStatistics != null)
            {
                DataRateInfo dataRateInfo = _dataRateCalculator.GetData();
                botStats.AudioStatistics.InboundBitRatePerSecond = (uint)dataRateInfo.AudioRx;
            }
            return botStats;
        }

        /// <summary>
        /// Returns null when the account has no call. The inbound bit rate is only overwritten when
        /// both the bot statistics and the per-account rate data exist.
        /// </summary>
        public MsTeamsAudioStatistics GetAudioStats(int accountIndex)
        {
            if (PbxClients.TryGetClient(accountIndex, out IPbxClient pbxClient) &&
                _calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo teamsCallInfo))
            {
                MsTeamsAudioStatistics audioStats = TeamsBot.GetAudioStats(teamsCallInfo.CallId);
                DataRateInfo dataRateInfo = _dataRateCalculator.GetData(pbxClient.AccountIndex);
                if (audioStats != null && dataRateInfo != null)
                {
                    audioStats.InboundBitRatePerSecond = (uint)dataRateInfo.AudioRx;
                }
                return audioStats;
            }
            return null;
        }

        public MsTeamsVideoStatistics GetVideoStats(int accountIndex)
        {
            if (PbxClients.TryGetClient(accountIndex, out IPbxClient pbxClient) &&
                _calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo callInfo))
            {
                return TeamsBot.GetVideoStats(callInfo.CallId);
            }
            return null;
        }

        /// <summary>
        /// Keeps the data-rate calculator in step with the call table: the account is counted only
        /// if the table accepted the call. Callers treat false as a reason to reject or drop the
        /// call.
        /// </summary>
        private bool AddCall(Guid pbxClientId, int accountIndex, TeamsCallInfo callInfo)
        {
            if (_calls.TryAddOrUpdateCall(pbxClientId, callInfo))
            {
                _dataRateCalculator.AddCall(accountIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counterpart of AddCall. The calculator is only told about removals the table actually
        /// performed, so a second removal of the same call leaves it unchanged.
        /// </summary>
        private bool RemoveCall(Guid pbxClientId, int accountIndex, CallEndedReason reason, out TeamsCallInfo callInfo)
        {
            if (_calls.TryRemoveCall(pbxClientId, reason, out callInfo))
            {
                _dataRateCalculator.RemoveCall(accountIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches on both account index and device name, as the NDI events supply both. Returns
        /// null when nothing matches, and the NDI handlers then ignore the event.
        /// </summary>
        private IPbxClient GetPbxClient(int accountIndex, string deviceName)
        {
            return PbxClients.GetClients().FirstOrDefault(c => c.AccountIndex == accountIndex && c.DeviceName == deviceName);
        }

        /// <summary>
        /// Resolves a Teams call id to its PBX client through the call table. The out value is set
        /// first because the second lookup is skipped when the first one fails.
        /// </summary>
        private bool TryGetPbxClient(string callId, out IPbxClient pbxClient)
        {
            pbxClient = null;
            return _calls.TryGetPbxClientId(callId, out Guid pbxClientId) && PbxClients.TryGetClient(pbxClientId, out pbxClient);
        }

        /// <summary>
        /// Resolves an account index to its call info in two lookups, client first and then call
        /// table.
        /// </summary>
        private bool TryGetCallInfo(int accountIndex, out TeamsCallInfo callInfo)
        {
            callInfo = null;
            return PbxClients.TryGetClient(accountIndex, out IPbxClient pbxClient) && _calls.TryGetCallInfo(pbxClient.Id, out callInfo);
        }

        /// <summary>
        /// Going on air requests high-resolution video and going off air resets it. Both cases also
        /// request a key frame so the stream at the new quality starts decodable.
        /// </summary>
        private void OnVideoStreamingOnAirStateChanged(bool isOnAir, int accountIndex, int studio, string deviceName)
        {
            _logger.Debug("OnVideoStreamingOnAirStateChanged(isOnAir: {0}, accountIndex: {1}, studio: {2}, deviceName: {3})", isOnAir, accountIndex, studio, deviceName);

            IPbxClient pbxClient = GetPbxClient(accountIndex, deviceName);
            if (pbxClient == null)
            {
                return;
            }

            if (_calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo callInfo))
            {
                if (isOnAir)
                {
                    _logger.Debug("Request high video quality of Teams call with id {CallId}.", callInfo.CallId);
                    TeamsBot.SetHighResVideoCall(callInfo.CallId);
                }
                else
                {
                    _logger.Debug("Request low video quality of Teams call with id {CallId}.", callInfo.CallId);
                    TeamsBot.ResetHighResVideoCall(callInfo.CallId);
                }
                TeamsBot.RequestVideoKeyFrame(callInfo.CallId);
            }
        }

        /// <summary>
        /// Forwards an NDI key-frame request to the Teams call on the same account and device, if
        /// one exists.
        /// </summary>
        private void OnVideoStreamingKeyFrameRequired(int accountIndex, string deviceName)
        {
            IPbxClient pbxClient = GetPbxClient(accountIndex, deviceName);
            if (pbxClient == null)
            {
                return;
            }

            if (_calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo callInfo))
            {
                TeamsBot.RequestVideoKeyFrame(callInfo.CallId);
            }
        }

        /// <summary>
        /// Targets made only of digits after any leading '+' are treated as phone numbers and
        /// declined. For example, "+4930123" becomes "4930123", which is all digits. A bare "+"
        /// trims to an empty string, which All also accepts, so it is declined too.
        /// </summary>
        private void OnPbxIncomingCall(Guid pbxClientId, int accountIndex, string targetMail)
        {
            _logger.Debug("Incoming PBX call from account {AccountIndex} to user {Mail}.", accountIndex, targetMail);
            if (!string.IsNullOrEmpty(targetMail) && targetMail.TrimStart('+').All(char.IsDigit))
            {
                // Target is a phone number, not a Teams user
                _logger.Information("Skipping Teams for phone number {Number}", targetMail);
                PbxClients.DropCall(pbxClientId, DeclineStatusCode);
                return;
            }

            if (!TeamsBot.IsConnected())
            {
                _logger.Information("Drop incoming PBX call from account {AccountIndex} because Teams bot is not connected.", accountIndex);
                PbxClients.DropCall(pbxClientId, DeclineStatusCode);
                return;
            }

            // Runs in the background so the PBX event returns at once. The PBX call is not
            // answered here; a failed Teams call creation declines it with 500.
            Task.Run(async () =>
            {
                string teamsCallId = await TeamsBot.CreateCallAndReturnCallId(targetMail);
                if (!string.IsNullOrEmpty(teamsCallId))
                {
                    TeamsCallInfo teamsCallInfo = new TeamsCallInfo { CallId = teamsCallId, UserMailOrMeetingId = targetMail };
                    // PBX call will be answered later if Teams call is established.
                    AddCall(pbxClientId, accountIndex, teamsCallInfo);
                }
                else
                {
                    _logger.Information("Teams call to user {Mail} from account {AccountIndex} could not be created.", targetMail, accountIndex);
                    PbxClients.DropCall(pbxClientId, ServerErrorStatusCode);
                }
            });
        }

        /// <summary>
        /// Marks the entry as answered by the hybrid, which exempts it from the ring timeout and
        /// from the unanswered-caller memory. For a meeting, the stored join URL is used to join
        /// now. Otherwise the waiting Teams call is answered.
        /// </summary>
        private void OnPbxOutgoingCallAnswered(Guid pbxClientId, int accountIndex)
        {
            if (_calls.TryGetCallInfo(pbxClientId, out TeamsCallInfo teamsCallInfo))
            {
                teamsCallInfo.HybridAnswered = true;

                bool isMeetingCall = OnlineMeetingHelper.IsMeetingJoinUrl(teamsCallInfo.CallId);
                if (isMeetingCall)
                {
                    _logger.Debug("Outgoing PBX call to account {AccountIndex} with Teams meeting {Meeting} answered.", accountIndex, teamsCallInfo.SourceDisplayName);
                }
                else
                {
                    _logger.Debug("Outgoing PBX call to account {AccountIndex} with Teams caller {User} answered.", accountIndex, teamsCallInfo.UserMailOrMeetingId);
                }

                if (isMeetingCall)
                {
                    string meetingUrl = teamsCallInfo.CallId;

                    Task.Run(async () =>
                    {
                        string joinCallId = await TeamsBot.JoinMeetingAndReturnCallId(meetingUrl);
                        if (!string.IsNullOrEmpty(joinCallId))
                        {
                            // CallId of the call (from the join tracking) and the pbx is now different
                            teamsCallInfo.CallId = joinCallId;
                            _calls.TryAddOrUpdateCall(pbxClientId, teamsCallInfo);
                        }
                        else
                        {
                            _logger.Warning("Could not join Teams meeting {Meeting} on account {AccountIndex}.", teamsCallInfo.SourceDisplayName, accountIndex);

                            // Removed with reason Error before the PBX call is declined, so
                            // listeners learn why the call ended.
                            RemoveCall(pbxClientId, accountIndex, CallEndedReason.Error, out _);
                            PbxClients.DropCall(pbxClientId, DeclineStatusCode);
                        }
                    });
                }
                else
                {
                    // If answering fails, both the Teams call and the PBX call are dropped.
                    Task.Run(async () =>
                    {
                        bool isAnswered = await TeamsBot.AnswerCall(teamsCallInfo.CallId);
                        if (!isAnswered)
                        {
                            _logger.Warning("Teams call to caller {Mail} on account {AccountIndex} could not be answered.", teamsCallInfo.UserMailOrMeetingId, accountIndex);
                            await TeamsBot.DropCall(teamsCallInfo.CallId);
                            PbxClients.DropCall(pbxClientId, DeclineStatusCode);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Acts only if the PBX client still has a call entry. The info is captured first because
        /// RemoveCall discards the entry, and its CallId is still needed to drop the Teams side in
        /// the background.
        /// </summary>
        private void OnPbxCallTerminated(Guid pbxClientId, int accountIndex)
        {
            TeamsCallInfo teamsCallInfo = null;
            if (_calls.TryGetCallInfo(pbxClientId, out teamsCallInfo))
            {
                _logger.Debug("PBX call with account {AccountIndex} and Teams user/meeting {UserMeeting} terminated.", accountIndex, teamsCallInfo.SourceDisplayName);
            }

            if (teamsCallInfo != null)
            {
                RemoveCall(pbxClientId, accountIndex, CallEndedReason.Normal, out _);
                Task.Run(() => TeamsBot.DropCall(teamsCallInfo.CallId));
            }
        }

        /// <summary>
        /// Handles both busy and failed PBX calls. Meeting calls are never retried. For a direct
        /// call, the failed account is added to the tried list and the next available account gets
        /// a new PBX call carrying the same Teams call info. For example, if account 1 is busy, the
        /// tried list becomes {1} and account 2 may be called; if that fails too, {1,2} are
        /// excluded next time.
        /// </summary>
        private void OnPbxOutgoingCallFailed(Guid pbxClientId, int accountIndex)
        {
            _logger.Debug("Outgoing PBX call to account {AccountIndex} failed. Try next account.", accountIndex);
            bool dropTeamsCall = true;
            // Only calls still in the table are handled, so a repeated failure event for the same
            // client does nothing.
            if (RemoveCall(pbxClientId, accountIndex, CallEndedReason.NoPbxClientAvailable, out TeamsCallInfo callInfo))
            {
                Task.Run(async () =>
                {
                    if (!OnlineMeetingHelper.IsMeetingJoinUrl(callInfo.CallId))
                    {
                        // Maintain list of attempted accounts
                        callInfo.TriedAccountIndices.Add(accountIndex);
                        if (PbxClients.TryGetAvailableClient(callInfo.TriedAccountIndices, true, out IPbxClient nextPbxClient))
                        {
                            if (await PbxClients.CreateCall(nextPbxClient.Id, callInfo.SourceDisplayName, callInfo.UserMailOrMeetingId))
                            {
                                // Teams call is kept and a new trial of PBX call is made
                                bool allPbxClientsTried = !AddCall(nextPbxClient.Id, nextPbxClient.AccountIndex, callInfo);
                                // The Teams call is dropped only when no retry PBX call could be
                                // created or the table refused it.
                                dropTeamsCall = allPbxClientsTried;
                            }
                        }
                    }

                    if (dropTeamsCall)
                    {
                        _logger.Information("No available PBX account for Teams call with caller {Mail} found. Terminate Teams call.", callInfo.UserMailOrMeetingId);
                        // The failed PBX call is declined and the Teams call ended once no further
                        // account can take it.
                        PbxClients.DropCall(pbxClientId, DeclineStatusCode);
                        await TeamsBot.DropCall(callInfo.CallId);
                    }
                });
            }
        }

        /// <summary>
        /// Converts each PBX RTP packet to 16 kHz mono PCM before sending it to the Teams call.
        /// </summary>
        private void OnPbxAudioReceived(Guid pbxClientId, SIPSorcery.Net.RTPPacket rtpPacket)
        {
            if (_calls.TryGetCallInfo(pbxClientId, out TeamsCallInfo teamsCallInfo))
            {
                short[] audio16kHz = PbxClients.GetPcmAudio(rtpPacket);
                TeamsBot.SendAudioPcm16kMono(teamsCallInfo.CallId, audio16kHz);
            }
        }

        /// <summary>
        /// The ring start comes from GetRingingSince, so a re-offer counts ring time already spent.
        /// For example, with a 90 s limit and a first ring 60 s ago, only 30 s remain. A re-offer
        /// after 95 s in total is dropped at once and remembered again, which restarts its re-offer
        /// window.
        /// </summary>
        private void OnTeamsIncomingCall(string callId, MsUser caller)
        {
            _logger.Debug("Incoming Teams call from user {Mail}.", caller.Mail);
            TeamsCallInfo callInfo = new TeamsCallInfo { CallId = callId, SourceDisplayName = caller.DisplayName, UserMailOrMeetingId = caller.Mail, RingingSinceUtc = GetRingingSince(caller.Mail) };
            // Captured by the background task and set there when no PBX call can take the Teams
            // call.
            bool rejectCall = false;

            Task.Run(async () =>
            {
                TimeSpan remainingRingTime = MaxRingDuration - (DateTime.UtcNow - callInfo.RingingSinceUtc);
                if (remainingRingTime <= TimeSpan.Zero)
                {
                    _logger.Information("Teams call from {Mail} not accepted by the hybrid within {Seconds} s - dropping it.",
                        caller.Mail, (int)MaxRingDuration.TotalSeconds);
                    RememberUnansweredCaller(callInfo);
                    await TeamsBot.DropCall(callId);
                    return;
                }

                // No accounts are excluded on this first attempt.
                if (PbxClients.TryGetAvailableClient(Enumerable.Empty<int>(), true, out IPbxClient pbxClient))
                {
                    if (await PbxClients.CreateCall(pbxClient.Id, caller.DisplayName, caller.Mail))
                    {
                        // When the table accepts the call, the timeout task is started without
                        // being awaited, so it runs on its own after this task ends.
                        if (!AddCall(pbxClient.Id, pbxClient.AccountIndex, callInfo))
                        {
                            rejectCall = true;
                        }
                        else
                        {
                            // Auto-decline: if the hybrid does not answer in time, drop the Teams call
                            DropIfNotAcceptedInTime(callInfo, remainingRingTime);
                        }
                    }
                }
                else
                {
                    rejectCall = true; // Not enough hybrids are available
                }

                // A failed AddCall or no available client leads to rejecting the Teams call here.
                if (rejectCall)
                {
                    _logger.Information("Reject incoming Teams call from caller {Mail} because no PBX call could be created.", caller.Mail);
                    await TeamsBot.RejectCall(callId);
                }
            });
        }

        /// <summary>
        /// When did the hybrid start ringing for this caller? Re-offers arriving within the
        /// re-offer window keep the original ring start; otherwise the ring timer restarts.
        /// </summary>
        private DateTime GetRingingSince(string callerMail)
        {
            // Expired memory entries are pruned first. The lookup then prefers the earliest ring
            // start of unanswered table entries for the same caller, then a remembered unanswered
            // ring, and otherwise now. Entries whose RingingSinceUtc was never set are ignored,
            // such as calls created from a PBX call or a meeting join.
            DateTime now = DateTime.UtcNow;
            // Remove expired memory entries
            foreach (string key in _unansweredCallers.Where(c => now - c.Value.LastSeenUtc > ReofferWindow).Select(c => c.Key).ToList())
            {
                _unansweredCallers.TryRemove(key, out _);
            }
            if (string.IsNullOrEmpty(callerMail))
            {
                return now;
            }
            // Pending incoming calls still ringing for this caller
            DateTime? ringingSince = _calls.GetPbxClientIds()
                .Select(id => _calls.TryGetCallInfo(id, out TeamsCallInfo c) ? c : null)
                .Where(c => c != null && !c.HybridAnswered && c.RingingSinceUtc != default &&
                    string.Equals(c.UserMailOrMeetingId, callerMail, StringComparison.OrdinalIgnoreCase))
                .Select(c => (DateTime?)c.RingingSinceUtc)
                .Min();
            if (ringingSince.HasValue)
            {
                return ringingSince.Value;
            }
            // Recently unanswered calls
            if (_unansweredCallers.TryGetValue(callerMail, out (DateTime RingingSinceUtc, DateTime LastSeenUtc) remembered))
            {
                return remembered.RingingSinceUtc;
            }
            return now;
        }

        /// <summary>
        /// Requires a caller mail and a set ring start. An existing entry is overwritten, so
        /// LastSeenUtc moves to now and the window counts from the latest miss.
        /// </summary>
        private void RememberUnansweredCaller(TeamsCallInfo callInfo)
        {
            if (!string.IsNullOrEmpty(callInfo.UserMailOrMeetingId) && callInfo.RingingSinceUtc != default)
            {
                _unansweredCallers[callInfo.UserMailOrMeetingId] = (callInfo.RingingSinceUtc, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Waits out the remaining ring time, then checks again. It stops if the call was answered,
        /// is no longer in the table under its call id, or the table holds a different entry for
        /// it, such as one from a later re-offer. Otherwise it remembers the caller, removes the
        /// entry and drops both sides.
        /// </summary>
        private async Task DropIfNotAcceptedInTime(TeamsCallInfo callInfo, TimeSpan remainingRingTime)
        {
            await Task.Delay(remainingRingTime).ConfigureAwait(false);

            // Call status might already have changed, check it again
            if (callInfo.HybridAnswered ||
                !_calls.TryGetPbxClientId(callInfo.CallId, out Guid pbxClientId) ||
                !_calls.TryGetCallInfo(pbxClientId, out TeamsCallInfo currentCallInfo) ||
                currentCallInfo != callInfo)
            {
                // Already answered or already ended: nothing to drop.
                return;
            }

            _logger.Information("Teams call from {Mail} not accepted by the hybrid within {Seconds} s - dropping it.",
                callInfo.UserMailOrMeetingId, (int)MaxRingDuration.TotalSeconds);
            RememberUnansweredCaller(callInfo);

            // -1 is passed to the calculator when the PBX client no longer exists.
            int accountIndex = PbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient) ? pbxClient.AccountIndex : -1;
            RemoveCall(pbxClientId, accountIndex, CallEndedReason.Normal, out _);
            PbxClients.DropCall(pbxClientId, DeclineStatusCode);
            await TeamsBot.DropCall(callInfo.CallId).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches the meeting or user details from Graph before raising the event, so GetCallInfos
        /// can show names. Only outgoing non-meeting calls answer the waiting PBX call here; those
        /// are the Teams calls started from an incoming PBX call.
        /// </summary>
        private void OnTeamsCallConnectionEstablished(string callId, CallDirection direction, bool isMeeting)
        {
            Task.Run(async () =>
            {
                if (TryGetPbxClient(callId, out IPbxClient pbxClient) && _calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo teamsCallInfo))
                {
                    if (isMeeting)
                    {
                        _logger.Debug("Teams call connection of meeting {Meeting} and account {AccountIndex} established.", teamsCallInfo.UserMailOrMeetingId, pbxClient.AccountIndex);
                        teamsCallInfo.MeetingInfo = await _graphApiClient.GetMeeting(_emailForMeetings, teamsCallInfo.UserMailOrMeetingId);
                    }
                    else
                    {
                        string directionString = direction == CallDirection.Incoming ? "incoming" : "outgoing";
                        _logger.Debug("Teams call connection of {CallDirection} Teams call with caller {Mail} and account {AccountIndex} established.", directionString, teamsCallInfo.UserMailOrMeetingId, pbxClient.AccountIndex);
                        teamsCallInfo.UserInfo = await _graphApiClient.GetUser(teamsCallInfo.UserMailOrMeetingId);
                    }

                    if (direction == CallDirection.Outgoing && !isMeeting)
                    {
                        // The answer comes after the Graph lookup, so the PBX call stays ringing
                        // while that lookup runs.
                        await PbxClients.AnswerCall(pbxClient.Id).ConfigureAwait(false);
                    }

                    TeamsCallConnectionEstablished?.Invoke(pbxClient.AccountIndex);
                }
            });
        }

        /// <summary>
        /// Declines the PBX side with 603 and removes the entry whenever the Teams call id maps to
        /// a known client, even if the call info lookup fails.
        /// </summary>
        private void OnTeamsCallTerminated(string callId)
        {
            if (TryGetPbxClient(callId, out IPbxClient pbxClient))
            {
                if (_calls.TryGetCallInfo(pbxClient.Id, out TeamsCallInfo callInfo))
                {
                    _logger.Debug("Teams call with caller {Mail} and account {AccountIndex} terminated.", callInfo.UserMailOrMeetingId, pbxClient.AccountIndex);
                    // A caller that hangs up before the hybrid answers keeps the ring start, so a
                    // quick re-offer continues the same ring time.
                    if (!callInfo.HybridAnswered)
                    {
                        // The caller cancelled before the hybrid answered: keep the ring start
                        // so a quick re-offer does not restart the ring timer.
                        RememberUnansweredCaller(callInfo);
                    }
                }
                PbxClients.DropCall(pbxClient.Id, DeclineStatusCode);
                RemoveCall(pbxClient.Id, pbxClient.AccountIndex, CallEndedReason.Normal, out _);
            }
        }

        /// <summary>
        /// Sends Teams audio to NDI when that output is active and always to the PBX call. The byte
        /// count is two per 16-bit sample; for example, 320 samples (20 ms at 16 kHz) count as 640
        /// bytes.
        /// </summary>
        private void OnTeamsAudioReived(string callId, short[] buffer, long timeStamp)
        {
            if (!_calls.TryGetPbxClientId(callId, out Guid pbxClientId) || !PbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient))
            {
                return;
            }

            if (_ndiService.Sender.IsOutputActive(pbxClient.AccountIndex, pbxClient.CurrentStudio, pbxClient.DeviceName))
            {
                _ndiService.Sender.SendAudio(pbxClient.AccountIndex, _studio, pbxClient.DeviceName,
                    buffer, 16000, 1, timeStamp);
            }

            PbxClients.SendAudioPCM16k(pbxClientId, buffer);

            _dataRateCalculator.PushTeamsAudioReceiveBytes(pbxClient.AccountIndex, 2 * buffer.Length);
        }

        /// <summary>
        /// Frame metadata and data are copied into the shared buffer before the licence check. The
        /// event is raised for every frame, whether or not the NDI send happened.
        /// </summary>
        private void OnTeamsVideoReceived(string callId, VideoReceivedEventArgs eventArgs)
        {
            if (!TryGetPbxClient(callId, out IPbxClient pbxClient))
            {
                return;
            }

            _videoReceiveBuffer.Width = eventArgs.Width;
            _videoReceiveBuffer.Height = eventArgs.Height;
            _videoReceiveBuffer.Stride = eventArgs.Stride;
            _videoReceiveBuffer.Data = eventArgs.Data;
            _videoReceiveBuffer.DataSize = (int)eventArgs.DataLength;

            // NDI output of Teams video depends on the device and account licence.
            if (_videoLicenseState.HasLicense(pbxClient.DeviceName, pbxClient.AccountIndex))
            {
                _ndiService.Sender.SendVideo(pbxClient.AccountIndex, _studio, pbxClient.DeviceName,
                    _videoReceiveBuffer);
            }

            CollaborationToolVideoReceivedEventArgs collaborationToolEventArgs = new CollaborationToolVideoReceivedEventArgs
            {
                PbxAccountIndex = pbxClient.AccountIndex,
                HybridDeviceName = pbxClient.DeviceName,
                Width = eventArgs.Width,
                Height = eventArgs.Height,
                Stride = eventArgs.Stride,
                Data = eventArgs.Data,
                DataLength = eventArgs.DataLength,
                Timestamp = eventArgs.TimeStamp,
                Format = VideoFormat.NV12,
            };
            VideoReceived?.Invoke(collaborationToolEventArgs);
        }

        /// <summary>
        /// Translates a Teams key-frame request into an event carrying the account index and device
        /// name; unknown call ids are ignored.
        /// </summary>
        private void OnTeamsVideoKeyFrameNeeded(string callId)
        {
            if (TryGetPbxClient(callId, out IPbxClient pbxClient))
            {
                TeamsVideoKeyFrameNeededEventArgs collaborationToolEventArgs = new TeamsVideoKeyFrameNeededEventArgs { AccountIndex = pbxClient.AccountIndex, DeviceName = pbxClient.DeviceName };
                VideoKeyFrameNeeded?.Invoke(collaborationToolEventArgs);
            }
        }

        #region Calls changed events

        /// <summary>
        /// Updates for clients no longer in PbxClients raise no event.
        /// </summary>
        private void OnCallUpdated(object sender, (Guid PbxClientId, TeamsCallInfo CallInfo) e)
        {
            if (PbxClients.TryGetClient(e.PbxClientId, out IPbxClient pbxClient))
            {
                CallAdded?.Invoke(pbxClient.AccountIndex);
            }
        }

        /// <summary>
        /// The reason is passed on unchanged, so listeners can tell apart Normal, Error and
        /// NoPbxClientAvailable endings. Removals for clients that are already gone raise no event.
        /// </summary>
        private void OnCallRemoved(object sender, (Guid PbxClientId, TeamsCallInfo CallInfo, CallEndedReason Reason) e)
        {
            Guid pbxClientId = e.PbxClientId;
            CallEndedReason reason = e.Reason;
            if (PbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient))
            {
                CallRemoved?.Invoke(pbxClient.AccountIndex, reason);
            }
        }

        #endregion
    }
}
