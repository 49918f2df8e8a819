/*
 * Wraps a Teams bot and a Graph API client so that calls can be handled by their call id. Commands
 * such as creating, answering, rejecting or dropping calls, sending media and changing video
 * resolution are passed to the bot, and several of them first confirm that the id is in the bot's
 * current call list. The constructor subscribes to six bot events and Dispose removes the same
 * handlers. Incoming calls are screened by looking up the caller through Graph before IncomingCall
 * is raised, while the other bot events are relayed as they arrive. The statistics methods copy
 * the bot's media metrics into the module's own statistics types.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.Core.Models;
using BravoTo.Module.MicrosoftTeamsBot.Bot;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using BravoTo.Modules.GraphApiInterface;
using BravoTo.Modules.GraphApiInterface.Models;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using Serilog;
using VideoFormat = Microsoft.Skype.Bots.Media.VideoFormat;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration.TeamsPbxConnection
{
	public class TeamsBotHandler : IDisposable
	{
		#region Private fields

		private readonly ILogger _logger;
		private readonly ITeamsBot _bot;
		private readonly IGraphApiClient _graphApiClient;

		#endregion Private fields

		#region Public events

		public event TeamsFunctionDelegates.TeamsCallIncomingDelegate IncomingCall;

		public event TeamsFunctionDelegates.TeamsCallTerminatedDelegate CallTerminated;

		public event TeamsFunctionDelegates.TeamsCallConnectionEstablished CallConnectionEstablished;

		public event TeamsFunctionDelegates.TeamsAudioReceivedDelegate AudioReceived;
		
		public event Action<string, VideoReceivedEventArgs> VideoReceived;

		public event Action<string> VideoKeyFrameNeeded;

		#endregion Public events

		#region Constructor

		/// <summary>
		/// Handlers are attached only here, so events start arriving as soon as construction
		/// finishes.
		/// </summary>
		public TeamsBotHandler(ITeamsBot bot, IGraphApiClient graphApiClient, ILogger logger)
		{
			_logger = logger;
			_graphApiClient = graphApiClient;
			_bot = bot;
			_bot.IncomingCall += OnIncomingCall;
			_bot.CallConnectionEstablished += OnCallConnectionEstablished;
			_bot.TerminatedCall += OnCallTerminated;
			_bot.AudioReceived += OnAudioReceived;
			_bot.VideoReceived += OnVideoReceived;
			_bot.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
		}

		#endregion Constructor

		#region Public methods

		/// <summary>
		/// Detaches exactly the handlers added in the constructor, after which no events are
		/// raised. The command methods can still reach the bot.
		/// </summary>
		public void Dispose()
		{
			_bot.IncomingCall -= OnIncomingCall;
			_bot.CallConnectionEstablished -= OnCallConnectionEstablished;
			_bot.TerminatedCall -= OnCallTerminated;
			_bot.AudioReceived -= OnAudioReceived;
			_bot.VideoReceived -= OnVideoReceived;
			_bot.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
		}

		/// <summary>
		/// Resolves the id or mail address to a Graph user and places the call to that user's id.
		/// An empty string stands for every failure: no Graph client, no matching user, or an
		/// exception, which is logged rather than thrown.
		/// </summary>
		public async Task<string> CreateCallAndReturnCallId(string userIdOrMail)
		{
			if (_graphApiClient == null) return "";
			try
			{
				var user = await _graphApiClient.GetUser(userIdOrMail);
				if (user != null)
				{
					var userId = user.Id;
					return await _bot.CreateCallAsync(userId);
				}

			}
			catch (Exception e)
			{
				_logger.Warning(e ,"Create Teams call to user {User}.", userIdOrMail);
			}
			return "";
		}

		public async Task<bool> AnswerCall(string callId)
		{
			// The && short-circuits, so the bot is asked to answer only when the id is among its
			// current calls. Otherwise false is returned and nothing is awaited.
			return IsCallAvailable(callId) && await _bot.AnswerCallAsync(callId);
		}

		public async Task RejectCall(string callId)
		{
			if (IsCallAvailable(callId))
			{
				await _bot.RejectCallAsync(callId);
			}
			
		}

		public async Task DropCall(string callId)
		{
			if (IsCallAvailable(callId))
			{
				await _bot.DropCallAsync(callId);
			}

		}

		public async Task<string> JoinMeetingAndReturnCallId(string meetingUrl)
		{
			return await _bot.JoinOnlineMeetingAsync(meetingUrl);
		}
		
		public void SendAudioPcm16kMono(string callId, short[] buffer)
		{
			_bot.SendAudio(callId, buffer);
		}
		
		public void SendVideo(string callId, IntPtr data, long length, VideoFormat format, long timeStamp)
		{
			_bot.SendVideo(callId, data, length, format, timeStamp);
		}
		
		public void RequestVideoKeyFrame(string callId)
		{
			if (IsCallAvailable(callId))
			{
				_bot.RequestVideoKeyFrame(callId);
			}
		}

		public void SetHighResVideoCall(string callId)
		{
			if (IsCallAvailable(callId))
			{
				_bot.SubscribeToVideoWithHighResolution(callId);
			}
		}

		public void ResetHighResVideoCall(string callId)
		{
			_bot.SubscribeToVideoWithLowResolution(callId);
		}

		/// <summary>
		/// Returns false when no bot is held, and otherwise the bot's own initialization state.
		/// </summary>
		public bool IsConnected()
		{
			if (_bot == null)
				return false;
			return _bot.IsInitialized();
		}
		
		/// <summary>
		/// Adds up figures across all calls the bot holds. Packet counts are summed, and the
		/// per-call video average bit rates are summed too, so two calls at 500 and 700 bits per
		/// second report 1200. A call whose stats are null contributes nothing, and with no calls
		/// every total keeps its initial value.
		/// </summary>
		public MediaStatistics GetStats()
		{
			var callIds = _bot.Calls().Select(c => c.Id).ToList();
			var ret = new MediaStatistics {AudioStatistics = new CommonMediaStatistics() ,VideoStatistics = new CommonMediaStatistics()};
			foreach (var id in callIds)
			{
				var audioStats = _bot.GetAudioStats(id);
				if (audioStats is not null)
				{
					ret.AudioStatistics.PacketsSent += audioStats.NetworkMetrics.TotalOutboundPackets;
					ret.AudioStatistics.PacketsReceived += audioStats.NetworkMetrics.TotalInboundPackets;
				}
				var videoStats = _bot.GetVideoStats(id);
				if (videoStats is not null)
				{
					ret.VideoStatistics.PacketsSent += videoStats.NetworkMetrics.TotalOutboundPackets;
					ret.VideoStatistics.PacketsReceived += videoStats.NetworkMetrics.TotalInboundPackets;
					ret.VideoStatistics.InboundBitRatePerSecond += videoStats.VideoMetrics.AverageInboundBitRatePerSecond;
					ret.VideoStatistics.OutboundBitRatePerSecond += videoStats.VideoMetrics.AverageOutboundBitRatePerSecond;
				}
			}

			return ret;
		}
		
		/// <summary>
		/// When the bot returns null, the result holds only an empty NetworkStats, so callers can
		/// read the nested metrics without null checks. The audio bit rates are set to zero and are
		/// not read from the bot.
		/// </summary>
		public MsTeamsAudioStatistics GetAudioStats(string callId)
		{
			var stats = _bot.GetAudioStats(callId);
			if (stats is null)
				return new MsTeamsAudioStatistics{NetworkStats = new MsTeamsNetworkMetrics()};
			return new MsTeamsAudioStatistics
			{
				PacketsReceived = stats.NetworkMetrics.TotalInboundPackets,
				PacketsSent = stats.NetworkMetrics.TotalOutboundPackets,
				AverageInboundNetworkJitter = stats.AudioMetrics.AverageInboundNetworkJitter,
				MaximumInboundNetworkJitter = stats.AudioMetrics.MaximumInboundNetworkJitter,
				InboundBitRatePerSecond = 0,
				OutboundBitRatePerSecond = 0,
				NetworkStats = ParseNetworkMetrics(stats.NetworkMetrics)
			};
		}
		
		public MsTeamsVideoStatistics GetVideoStats(string callId)
		{
			var stats = _bot.GetVideoStats(callId);
			if (stats is null)
				return new MsTeamsVideoStatistics{NetworkStats = new MsTeamsNetworkMetrics()};
			return new MsTeamsVideoStatistics
			{
				PacketsReceived = stats.NetworkMetrics.TotalInboundPackets,
				PacketsSent = stats.NetworkMetrics.TotalOutboundPackets,
				InboundBitRatePerSecond = stats.VideoMetrics.AverageInboundBitRatePerSecond,
				OutboundBitRatePerSecond = stats.VideoMetrics.AverageOutboundBitRatePerSecond,
				InboundFramesPerSecond = stats.VideoMetrics.AverageInboundFrameRatePerSecond,
				OutboundFramesPerSecond = stats.VideoMetrics.AverageOutboundFrameRatePerSecond,
				AverageOutboundAllocatedBitRatePerSecond = stats.VideoMetrics.AverageOutboundAllocatedBitRatePerSecond,
				NetworkStats = ParseNetworkMetrics(stats.NetworkMetrics)
			};
		}
		#endregion Public methods
		
		#region Private methods

		/// <summary>
		/// Copies the loss rates and round-trip delays field by field. A null argument would throw.
		/// </summary>
		private MsTeamsNetworkMetrics ParseNetworkMetrics(NetworkMetrics networkMetrics)
		{
			return new MsTeamsNetworkMetrics
			{
				AverageInboundPacketLossRateInPercentage = networkMetrics.AverageInboundPacketLossRateInPercentage,
				AverageOutboundPacketLossRateInPercentage = networkMetrics.AverageOutboundPacketLossRateInPercentage,
				MaximumInboundPacketLossRateInPercentage = networkMetrics.MaximumInboundPacketLossRateInPercentage,
				MaximumOutboundPacketLossRateInPercentage = networkMetrics.MaximumOutboundPacketLossRateInPercentage,
				InboundRoundTripDelay = networkMetrics.InboundRoundTripDelay,
				OutboundRoundTripDelay = networkMetrics.OutboundRoundTripDelay,
				MaximumInboundRoundTripDelay = networkMetrics.MaximumInboundRoundTripDelay,
				MaximumOutboundRoundTripDelay = networkMetrics.MaximumOutboundRoundTripDelay
			};
		}

		private bool IsCallAvailable(string callId)
		{
			return TryGetCall(callId, out _);
		}
		
		/// <summary>
		/// Searches the bot's current calls in order, comparing ids with case-sensitive ordinal
		/// equality. call is null when nothing matches.
		/// </summary>
		private bool TryGetCall(string callId, out ICall call)
		{
			call = _bot.Calls().FirstOrDefault(c => c.Id.Equals(callId));
			return call != null;
		}

		/// <summary>
		/// Follows the caller's identity through the call resource and returns null if any link in
		/// that chain is missing. A failed Graph lookup is logged and also returns null, so callers
		/// cannot tell a missing identity from a failed lookup.
		/// </summary>
		private async Task<MsUser> GetSourceCaller(ICall call)
		{
			var sourceUser = call?.Resource?.Source?.Identity?.User;
			if (sourceUser == null)
				return null;
			var userId = sourceUser.Id;
			try
			{
				return await _graphApiClient.GetUser(userId);
			}
			catch (Exception e)
			{
				_logger.Warning(e, "Get caller {UserId} of incoming call.", userId);
			}
			return null;
		}
		#endregion Private methods

		#region Private event handlers

		/// <summary>
		/// Ids that are not in the bot's call list are ignored. The Graph lookup runs on a
		/// thread-pool task, so the bot's callback returns at once. A call whose caller cannot be
		/// resolved is rejected and never reported; otherwise IncomingCall is raised from that
		/// background task.
		/// </summary>
		private void OnIncomingCall(string callId)
		{
			if (TryGetCall(callId, out var call))
			{
				Task.Run(async () =>
				{
					var user = await GetSourceCaller(call);
					if (user == null)
					{
						await _bot.RejectCallAsync(callId);
					}
					else
					{
						IncomingCall?.Invoke(callId, user);
					}
				});
			}
		}
		
		private void OnCallConnectionEstablished(string callId)
		{
			if (TryGetCall(callId, out var call))
			{
				// A missing direction falls back to the enum's default value.
				var callDirection = call.Resource.Direction ?? default;
				// A call counts as a group call only when it carries both meeting info and chat
				// info.
				var isGroupCall = call.Resource.MeetingInfo != null && call.Resource.ChatInfo != null;
				
				CallConnectionEstablished?.Invoke(callId, callDirection, isGroupCall);
			}
		}

		private void OnCallTerminated(string callId, Microsoft.Graph.Models.ResultInfo resultInfo)
		{
			// Result codes above 299 are logged as warnings. CallTerminated is raised in every
			// case, including when resultInfo is null.
			if (resultInfo != null && resultInfo.Code > 299)
			{
				_logger.Warning("Teams call terminated with errors. Message: {Message}, Code: {Code}, Subcode: {SubCode} (call-id: {CallId})",
					resultInfo.Message, resultInfo.Code, resultInfo.Subcode, callId);
			}
			CallTerminated?.Invoke(callId);
		}
		
		private void OnAudioReceived(string callId, short[] audioData, long timeStamp)
		{
			AudioReceived?.Invoke(callId, audioData, timeStamp);
		}
		
		private void OnVideoReceived(string callId, VideoReceivedEventArgs eventArgs)
		{
			VideoReceived?.Invoke(callId, eventArgs);
		}

		private void OnVideoKeyFrameNeeded(string callId)
		{
			VideoKeyFrameNeeded?.Invoke(callId);
		}

		#endregion Private event handlers
		
	}
}
