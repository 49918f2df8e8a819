/*
 * Keeps at most one collaboration tool per type (Teams, WebRTC, WhatsApp) in a dictionary, relays
 * each tool's events as its own events tagged with the tool type, and joins the tools to shared
 * NDI streaming, video licensing, client video and remote quality services built in the
 * constructor. Create methods replace any existing tool of the same type, subscribe the handlers,
 * initialize it, store it and raise CollaborationToolAdded; Remove methods await Terminate,
 * unsubscribe, drop the entry and raise CollaborationToolRemoved. When a call connects,
 * CallCreated notifies the client video provider and NDI receiver state manager; when it ends,
 * CallEnded also resets the video receive monitor and switches NDI output off. Video receive state
 * changes request or release a video license. Call, account, device and statistics queries read
 * from whatever tools are currently stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.ExtensionMethods;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Ndi.Receiver;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services;
using BravoTo.Module.Core.Services.RemoteQuality;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.HybridDatabaseAccess;
using BravoTo.Module.HybridDatabaseAccess.Models;
using BravoTo.Module.Ndi.Models;
using Serilog;
using SIPSorcery.Net;

namespace BravoTo.Module.Core.CollaborationTools
{
	/// <summary>
	/// Implements IAsyncDisposable so that DisposeAsync can hand back the removal of all tools as
	/// one awaitable ValueTask.
	/// </summary>
	public class CollaborationTools : IAsyncDisposable
	{
		/// <summary>
		/// Raised after a tool has been initialized and stored, and after a tool has been
		/// terminated and dropped, with its type.
		/// </summary>
		public event Action<CollaborationToolType> CollaborationToolAdded;
		public event Action<CollaborationToolType> CollaborationToolRemoved;
		/// <summary>
		/// CallAdded is passed straight through from a tool, while CallConnectionEstablished is
		/// raised only after CallCreated has notified the client video provider and the NDI
		/// receiver state manager.
		/// </summary>
		public event Action<CollaborationToolType, CollaborationServerCallUpdatedEventArgs> CallAdded;
		public event Action<CollaborationToolType, CollaborationServerCallUpdatedEventArgs> CallConnectionEstablished;
		/// <summary>
		/// Raised by CallEnded only after the video monitor and NDI state for the call have been
		/// reset and its NDI output has been switched off.
		/// </summary>
		public event Action<CollaborationToolType, CollaborationServerCallRemovedEventArgs> CallRemoved;
		/// <summary>
		/// Only the Teams and WebRTC tools are subscribed for video, and a frame is passed on only
		/// while the account holds a video license.
		/// </summary>
		public event Action<CollaborationToolType, CollaborationToolVideoReceivedEventArgs> VideoReceived;
		public event Action<CollaborationToolType, CollaborationToolVideoKeyFrameNeededEventArgs> VideoKeyFrameNeeded;
		/// <summary>
		/// Built from NDI sender events; the type is that of the tool with an active call on the
		/// account, or the enum's default value when no tool has one.
		/// </summary>
		public event Action<CollaborationToolType, CollaborationToolNdiStreamStateChangedEventArgs> NdiStreamStateChanged;
		public event Action<CollaborationToolType, CollaborationToolNdiChannelSelectionChangedEventArgs> NdiChannelSelectionChanged;
		/// <summary>
		/// Teams-only events, relayed from CollaborationToolMsTeams while such a tool is stored.
		/// </summary>
		public event Action<MsTeamsConnectState> TeamsConnectStateUpdated;
		public event Action<Guid> TeamsBotRegistrationUpdated;
		public event Action<Guid> TeamsBotRegistrationRemoved;
		/// <summary>
		/// WebRTC-only events, relayed from CollaborationToolWebRtc while such a tool is stored;
		/// the string argument is the call id.
		/// </summary>
		public event Action<WebRtcConnectState> WebRtcConnectStateUpdated;
		public event Action<string/* callId */, RTCSessionDescriptionInit> WebRtcSessionDescription;
		public event Action<string/* callId */, RTCIceCandidate> WebRtcIceCandidate;
		public event Action<string/* callId */> WebRtcInitialized;
		public event Action<string/* callId */, LineAudioStatus> WebRtcOnAirStateChanged;
		public event Action WebRtcSettingsChanged;

		private readonly ILogger _logger;
		/// <summary>
		/// Source of the PBX clients used for account lookups, NDI line registration, licensing and
		/// the remote quality fallback.
		/// </summary>
		private readonly IPbxClientsHandler _pbx;
		public IPbxClientsHandler Pbx => _pbx;
		/// <summary>
		/// One entry per tool type; entries are added and removed only by the Create and Remove
		/// methods, which keep event subscriptions in step with them.
		/// </summary>
		private readonly Dictionary<CollaborationToolType, ICollaborationTool> _collaborationTools;
		private readonly INdiStreamingService _ndiService;
		private readonly IVideoLicenseManager _videoLicenseManager;
		/// <summary>
		/// Fed by every received Teams or WebRTC frame and cleared per call in CallEnded; its state
		/// changes drive license requests and releases.
		/// </summary>
		private readonly VideoReceiveMonitor _videoReceiveMonitor;
		/// <summary>
		/// Started in the constructor and working through the three callbacks it is given, so it
		/// runs against the tools stored at the time of each callback.
		/// </summary>
		private readonly RemoteQualityMonitor _remoteQualityMonitor;
		/// <summary>
		/// Shared with the NDI service and told about every call that connects or ends.
		/// </summary>
		private readonly INdiReceiverStateManager _ndiReceiverStateManager;
		/// <summary>
		/// Passed to every tool the factory creates, and receives NDI video, hybrid client video
		/// and call lifecycle notices.
		/// </summary>
		private readonly ClientVideoProvider _clientVideoProvider;

		public CollaborationTools(IPbxClientsHandler pbx, ILogger logger)
		{
			_logger = logger;
			_pbx = pbx;
			_collaborationTools = new Dictionary<CollaborationToolType, ICollaborationTool>();

			// NDI components log with their own context value so their entries can be filtered
			// apart from the tools'.
			var loggerNdi = _logger.ForContext("context", LogContext.NDI);
			// Created before the NDI service because the service takes it as a constructor
			// argument.
			_ndiReceiverStateManager = new NdiReceiverStateManager(_pbx);
			_ndiService = new NdiStreamingService(new NdiExtensionLicenseProvider(_pbx), _ndiReceiverStateManager, loggerNdi);
			// Frames received over NDI are pushed to the client video provider keyed by device
			// name and studio.
			_ndiService.Receiver.NdiVideoReceived += OnNdiVideoReceived;

			_videoLicenseManager = new VideoLicenseManager(_pbx, _logger);
			_videoReceiveMonitor = new VideoReceiveMonitor();

			// Keeps the NDI service's line list in step with PBX client registration; registration
			// passes every studio of the client, and removal ignores the studio argument.
			_pbx.ClientRegistered += client => _ndiService.LineRegistered(client.DeviceName, client.AccountIndex, client.AllStudios);
			_pbx.ClientRemoved += (_, accountIndex, studio, deviceName) => _ndiService.LineRemoved(deviceName, accountIndex);

			_clientVideoProvider = new ClientVideoProvider(_pbx);

			_ndiService.Sender.OnAirStateChanged += OnNdiSenderOnAirStateChanged;
			_ndiService.Sender.OutputChannelSelectionChanged += OnNdiSenderOutputChannelSelectionChanged;
			_videoReceiveMonitor.VideoReceiveStateChanged += OnVideoReceiveStateChanged;

			// The monitor enumerates calls with GetCalls, measures each with
			// GetAudioStatisticsOfCall and writes its result back with ApplyRemoteQuality.
			_remoteQualityMonitor = new RemoteQualityMonitor(GetCalls, GetAudioStatisticsOfCall, ApplyRemoteQuality, _logger.ForContext<RemoteQualityMonitor>());
			_remoteQualityMonitor.Start();
		}

		public ValueTask DisposeAsync()
		{
			// The quality monitor is disposed and the service handlers detached before the tools
			// are terminated.
			_remoteQualityMonitor.Dispose();
			_ndiService.Receiver.NdiVideoReceived -= OnNdiVideoReceived;
			_ndiService.Sender.OnAirStateChanged -= OnNdiSenderOnAirStateChanged;
			_ndiService.Sender.OutputChannelSelectionChanged -= OnNdiSenderOutputChannelSelectionChanged;
			_videoReceiveMonitor.VideoReceiveStateChanged -= OnVideoReceiveStateChanged;
			// Unlike RemoveAllCollaborationTools, the three removals run at the same time; each
			// one is a no-op for a tool type that is not stored.
			return new ValueTask(Task.WhenAll(RemoveMicrosoftTeams(), RemoveWebRtc(), RemoveWhatsApp()));
		}

		public bool IsCollaborationToolAvailable(CollaborationToolType type)
		{
			return _collaborationTools.ContainsKey(type);
		}

		/// <summary>
		/// Returns the internal dictionary itself, not a copy, so callers see later additions and
		/// removals.
		/// </summary>
		public IDictionary<CollaborationToolType, ICollaborationTool> GetCollaborationTools()
		{
			return _collaborationTools;
		}

		public bool TryGetMicrosoftTeams(out CollaborationToolMsTeams teams)
		{
			return TryGetCollaborationTool(CollaborationToolType.TEAMS, out teams);
		}

		public bool TryGetWebRtc(out CollaborationToolWebRtc webRtc)
		{
			return TryGetCollaborationTool(CollaborationToolType.WEBRTC, out webRtc);
		}

		public bool TryGetWhatsApp(out CollaborationToolWhatsApp whatsApp)
		{
			return TryGetCollaborationTool(CollaborationToolType.WHATSAPP, out whatsApp);
		}

		/// <summary>
		/// Returns false with default(T) both when no tool of that type is stored and when the
		/// stored tool is not a T, e.g. asking for CollaborationToolWebRtc under TEAMS fails.
		/// </summary>
		public bool TryGetCollaborationTool<T>(CollaborationToolType type, out T tool)
		{
			tool = default(T);
			if (_collaborationTools.TryGetValue(type, out var collaborationTool) && collaborationTool is T result)
			{
				tool = result;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes the tools one after another, each awaited before the next starts.
		/// </summary>
		public async Task RemoveAllCollaborationTools()
		{
			await RemoveMicrosoftTeams();
			await RemoveWebRtc();
			await RemoveWhatsApp();
		}

		/// <summary>
		/// Replaces any existing Teams tool: the old one is terminated and CollaborationToolRemoved
		/// is raised first, so the later Add does not meet a duplicate key.
		/// </summary>
		public async Task CreateMicrosoftTeams(TeamsRoutes routes)
		{
			if (_collaborationTools.ContainsKey(CollaborationToolType.TEAMS))
				await RemoveMicrosoftTeams();

			_logger.Debug("Add collaboration tool Microsoft Teams.");

			var loggerTeams = _logger.ForContext("context", LogContext.TEAMS);
			// The cast below relies on the factory returning a CollaborationToolMsTeams for TEAMS;
			// any other type would throw InvalidCastException.
			var tool = CollaborationToolFactory.GetCollaborationTool(CollaborationToolType.TEAMS, _pbx, _videoLicenseManager, _clientVideoProvider, _ndiService, loggerTeams);

			tool.CallAdded += OnTeamsCallAdded;
			tool.CallConnectionEstablished += OnTeamsCallConnectionEstablished;
			tool.CallRemoved += OnTeamsCallRemoved;
			tool.VideoReceived += OnTeamsVideoReceived;
			tool.VideoKeyFrameNeeded += OnTeamsVideoKeyFrameNeeded;

			var teamsTool = (CollaborationToolMsTeams)tool;
			teamsTool.ConnectStateUpdated += OnTeamsConnectStateUpdated;
			teamsTool.BotRegistrationUpdated += OnTeamsBotRegistrationUpdated;
			teamsTool.BotRegistrationRemoved += OnTeamsBotRegistrationRemoved;

			// Initialized before it is stored, so a tool shows up in the dictionary and in
			// CollaborationToolAdded only after initialization.
			teamsTool.Initialize(routes);
			_collaborationTools.Add(CollaborationToolType.TEAMS, teamsTool);
			CollaborationToolAdded?.Invoke(CollaborationToolType.TEAMS);
		}

		public async Task RemoveMicrosoftTeams()
		{
			if (_collaborationTools.TryGetValue(CollaborationToolType.TEAMS, out var tool))
			{
				_logger.Debug("Remove collaboration tool Microsoft Teams.");
				// Terminate is awaited while the handlers are still attached, so events the tool
				// raises while terminating still reach this class.
				await tool.Terminate();
				tool.CallAdded -= OnTeamsCallAdded;
				tool.CallConnectionEstablished -= OnTeamsCallConnectionEstablished;
				tool.CallRemoved -= OnTeamsCallRemoved;
				tool.VideoReceived -= OnTeamsVideoReceived;
				tool.VideoKeyFrameNeeded -= OnTeamsVideoKeyFrameNeeded;

				var teams = (CollaborationToolMsTeams)tool;
				teams.ConnectStateUpdated -= OnTeamsConnectStateUpdated;
				teams.BotRegistrationUpdated -= OnTeamsBotRegistrationUpdated;
				teams.BotRegistrationRemoved -= OnTeamsBotRegistrationRemoved;

				// The entry is dropped only after termination and unsubscription, so lookups find
				// the tool until then.
				_collaborationTools.Remove(CollaborationToolType.TEAMS);
				CollaborationToolRemoved?.Invoke(CollaborationToolType.TEAMS);
			}
		}

		public async Task CreateWebRtc(WebRtcSettings settings)
		{
			if (_collaborationTools.ContainsKey(CollaborationToolType.WEBRTC))
				await RemoveWebRtc();

			_logger.Debug("Add collaboration tool WebRTC.");

			var loggerWebRtc = _logger.ForContext("context", LogContext.WEBRTC);
			var tool = CollaborationToolFactory.GetCollaborationTool(CollaborationToolType.WEBRTC, _pbx, _videoLicenseManager, _clientVideoProvider, _ndiService, loggerWebRtc);

			tool.CallAdded += OnWebRtcCallAdded;
			tool.CallConnectionEstablished += OnWebRtcCallConnectionEstablished;
			tool.CallRemoved += OnWebRtcCallRemoved;
			tool.VideoReceived += OnWebRtcVideoReceived;
			tool.VideoKeyFrameNeeded += OnWebRtcVideoKeyFrameNeeded;

			var webRtc = (CollaborationToolWebRtc)tool;
			webRtc.ConnectStateUpdated += OnWebRtcConnectStateUpdated;
			webRtc.WebRtcDescription += OnWebRtcSessionDescription;
			webRtc.WebRtcIceCandidate += OnWebRtcIceCandidate;
			webRtc.WebRtcInitialized += OnWebRtcInitialized;
			webRtc.OnAirStateChanged += OnWebRtcOnAirStateChanged;
			webRtc.SettingsChanged += OnWebRtcSettingsChanged;
			// Whenever WebRTC settings change, the current WebRTC settings are copied to the
			// WhatsApp tool if one is stored at that moment.
			webRtc.SettingsChanged += () => { if (TryGetWhatsApp(out var whatsApp)) whatsApp.SetWebRtcSettings(webRtc.GetSettings()); };

			// Stored and announced only after Initialize has returned, as with Teams.
			webRtc.Initialize(settings);
			_collaborationTools.Add(CollaborationToolType.WEBRTC, webRtc);
			CollaborationToolAdded?.Invoke(CollaborationToolType.WEBRTC);
		}

		public async Task RemoveWebRtc()
		{
			if (_collaborationTools.TryGetValue(CollaborationToolType.WEBRTC, out var tool))
			{
				_logger.Debug("Remove collaboration tool WebRTC.");
				await tool.Terminate();
				tool.CallAdded -= OnWebRtcCallAdded;
				tool.CallConnectionEstablished -= OnWebRtcCallConnectionEstablished;
				tool.CallRemoved -= OnWebRtcCallRemoved;
				tool.VideoReceived -= OnWebRtcVideoReceived;
				tool.VideoKeyFrameNeeded -= OnWebRtcVideoKeyFrameNeeded;

				var webRtc = (CollaborationToolWebRtc)tool;
				webRtc.ConnectStateUpdated -= OnWebRtcConnectStateUpdated;
				webRtc.WebRtcDescription -= OnWebRtcSessionDescription;
				webRtc.WebRtcIceCandidate -= OnWebRtcIceCandidate;
				webRtc.WebRtcInitialized -= OnWebRtcInitialized;
				webRtc.OnAirStateChanged -= OnWebRtcOnAirStateChanged;
				webRtc.SettingsChanged -= OnWebRtcSettingsChanged;

				_collaborationTools.Remove(CollaborationToolType.WEBRTC);
				CollaborationToolRemoved?.Invoke(CollaborationToolType.WEBRTC);
			}
		}

		/// <summary>
		/// The WhatsApp tool is set up from WebRtcSettings and subscribed only for call lifecycle
		/// events; its video and key-frame events are not relayed.
		/// </summary>
		public async Task CreateWhatsApp(WebRtcSettings settings)
		{
			if (_collaborationTools.ContainsKey(CollaborationToolType.WHATSAPP))
				await RemoveWhatsApp();

			_logger.Debug("Add collaboration tool WhatsApp.");

			var loggerWhatsApp = _logger.ForContext("context", LogContext.WHATSAPP);
			var tool = CollaborationToolFactory.GetCollaborationTool(CollaborationToolType.WHATSAPP, _pbx, _videoLicenseManager, _clientVideoProvider, _ndiService, loggerWhatsApp);

			tool.CallAdded += OnWhatsAppCallAdded;
			tool.CallConnectionEstablished += OnWhatsAppCallConnectionEstablished;
			tool.CallRemoved += OnWhatsAppCallRemoved;

			var whatsApp = (CollaborationToolWhatsApp)tool;

			whatsApp.Initialize(settings);
			_collaborationTools.Add(CollaborationToolType.WHATSAPP, whatsApp);
			CollaborationToolAdded?.Invoke(CollaborationToolType.WHATSAPP);
		}

		public async Task RemoveWhatsApp()
		{
			if (_collaborationTools.TryGetValue(CollaborationToolType.WHATSAPP, out var tool))
			{
				_logger.Debug("Remove collaboration tool WhatsApp.");
				await tool.Terminate();
				tool.CallAdded -= OnWhatsAppCallAdded;
				tool.CallConnectionEstablished -= OnWhatsAppCallConnectionEstablished;
				tool.CallRemoved -= OnWhatsAppCallRemoved;

				// Unlike the Teams and WebRTC removals, this one also disposes the tool when it
				// implements IDisposable.
				if (tool is IDisposable disposable)
					disposable.Dispose();

				_collaborationTools.Remove(CollaborationToolType.WHATSAPP);
				CollaborationToolRemoved?.Invoke(CollaborationToolType.WHATSAPP);
			}
		}

		private void OnWhatsAppCallAdded(CollaborationServerCallUpdatedEventArgs eventArgs)
		{
			CallAdded?.Invoke(CollaborationToolType.WHATSAPP, eventArgs);
		}

		private void OnWhatsAppCallConnectionEstablished(CollaborationServerCallUpdatedEventArgs eventArgs)
		{
			// Routed through CallCreated like the other tools, so provider and NDI state are
			// updated before the event is raised.
			CallCreated(CollaborationToolType.WHATSAPP, eventArgs);
		}

		private void OnWhatsAppCallRemoved(CollaborationServerCallRemovedEventArgs eventArgs)
		{
			CallEnded(CollaborationToolType.WHATSAPP, eventArgs);
		}

		//------------------------------------------------------------
		// Calls
		//------------------------------------------------------------

		public bool IsCallActive(string deviceName, int accountIndex)
		{
			// True as soon as any stored tool reports an active call for this device and account.
			return _collaborationTools.Values.Any(tool => tool.IsCallActive(deviceName, accountIndex));
		}

		// Request video key frame

		public void RequestVideoKeyFrame(string deviceName, int accountIndex)
		{
			// Picks the first tool in dictionary order with an active call; when none has one the
			// request is dropped.
			var tool = GetCollaborationToolOfActiveCall(deviceName, accountIndex);
			tool?.RequestVideoKeyFrame(deviceName, accountIndex);
		}

		/// <summary>
		/// Register a client video sender.
		/// </summary>
		/// <param name="accountIndex">ID of the PBX account.</param>
		/// <param name="deviceName">Name of the client.</param>
		public void RegisterHybridClientVideoSender(int accountIndex, string deviceName)
		{
			// Hybrid client video passes through to the client video provider; this class keeps no
			// state of its own for it.
			_clientVideoProvider.RegisterHybridClientVideoSender(accountIndex, deviceName);
		}

		/// <summary>
		/// Remove a client video sender.
		/// </summary>
		/// <param name="accountIndex">ID of the PBX account.</param>
		/// <param name="deviceName">Name of the client.</param>
		public void RemoveHybridClientVideoSender(int accountIndex, string deviceName)
		{
			_clientVideoProvider.RemoveHybridVideoClientSender(accountIndex, deviceName);
		}

		/// <summary>
		/// Pushes a video buffer of a client to the client video provider.
		/// </summary>
		/// <param name="deviceName">Name of the client.</param>
		/// <param name="accountIndex">ID of the PBX account.</param>
		/// <param name="video">Info and buffer of the video.</param>
		public void SendHybridClientVideo(string deviceName, int accountIndex, VideoBuffer video)
		{
			// The provider takes the account index before the device name, the reverse of this
			// method's parameters.
			_clientVideoProvider.PushHybridClientVideo(accountIndex, deviceName, video);
		}

		//------------------------------------------------------------
		// NDI
		//------------------------------------------------------------

		public void SetNdiSenderConfig(NdiConfig config)
		{
			_ndiService.UpdateConfig(config);
		}

		public void ResetNdiSenderConfig(string deviceName, int studio)
		{
			_ndiService.ResetConfig(deviceName, studio);
		}

		public void RemoveAllNdiSenderConfigs()
		{
			_ndiService.ResetAllConfigs();
		}

		public IEnumerable<NdiSourceInfo> GetAvailableNdiSources()
		{
			// A new finder is created for each call and disposed when the method returns.
			using var ndiFinder = new NDI.NDIFinder(true);
			return ndiFinder.FindSources();
		}

		public IEnumerable<(NdiReceiverInfo ReceiverInfo, NdiVideoReceiverMetrics Metrics)> GetNdiVideoReceiverMetrics()
		{
			// Pairs each receiver with the metrics looked up by its device name and studio.
			var receivers = new List<(NdiReceiverInfo, NdiVideoReceiverMetrics)>();
			foreach (var receiverInfo in _ndiService.Receiver.GetReceivers())
			{
				var metrics = _ndiService.Receiver.GetMetrics(receiverInfo.DeviceName, receiverInfo.Studio);
				receivers.Add((receiverInfo, metrics));
			}

			return receivers;
		}

		//------------------------------------------------------------
		// Devices
		//------------------------------------------------------------

		public IEnumerable<HybridStudioInfo> GetRelevantDevices()
		{
			// Merges devices from all tools, dropping repeats by name and studio with the first
			// tool's entry kept; e.g. Teams gives (A,1) and WebRTC gives (A,1),(A,2), result
			// (A,1),(A,2).
			var devices = new List<HybridStudioInfo>();
			foreach (var tool in _collaborationTools.Values)
			{
				foreach (var device in tool.GetRelevantDevices())
				{
					if (devices.Any(d => d.Name.Equals(device.Name) && d.Studio == device.Studio)) continue;

					devices.Add(device);
				}
			}
			return devices;
		}

		//------------------------------------------------------------
		// Info
		//------------------------------------------------------------

		public IEnumerable<CollaborationServerAccountInfo> GetAccounts()
		{
			// Covers every PBX client, whether or not any tool uses its account.
			var clients = _pbx.GetClients();

			return GetAccountInfos(clients);
		}

		public IEnumerable<CollaborationServerAccountInfo> GetAccounts(string deviceName)
		{
			// Device names are matched with string.Equals, which is ordinal and case-sensitive.
			var clients = _pbx.GetClients().Where(c => c.DeviceName.Equals(deviceName));

			return GetAccountInfos(clients);
		}

		public IEnumerable<CollaborationServerAccountInfo> GetAccounts(string deviceName, int studio)
		{
			// A client matches when its device name is equal and the studio is one of its
			// AllStudios.
			var clients = _pbx.GetClients().Where(c => c.DeviceName.Equals(deviceName) && c.AllStudios.Contains(studio));

			return GetAccountInfos(clients);
		}

		public CollaborationServerAccountInfo GetAccount(string deviceName, int accountIndex)
		{
			var pbxClient = _pbx.GetClients().FirstOrDefault(c => c.DeviceName == deviceName && c.AccountIndex == accountIndex);
			// Reuses GetAccountInfos for one client so AvailableTools is filled the same way; null
			// when no client matches.
			return pbxClient != null ? GetAccountInfos(new List<IPbxClient> { pbxClient }).FirstOrDefault() : null;
		}

		public IEnumerable<CollaborationServerCallInfo> GetCalls()
		{
			// Concatenates the calls of all stored tools in dictionary order without removing
			// duplicates.
			var infos = new List<CollaborationServerCallInfo>();
			foreach (var tool in _collaborationTools.Values)
			{
				infos.AddRange(tool.GetCalls());
			}
			return infos;
		}

		public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName)
		{
			var infos = new List<CollaborationServerCallInfo>();
			foreach (var tool in _collaborationTools.Values)
			{
				infos.AddRange(tool.GetCalls(deviceName));
			}
			return infos;
		}

		public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName, int studio)
		{
			var infos = new List<CollaborationServerCallInfo>();
			foreach (var tool in _collaborationTools.Values)
			{
				infos.AddRange(tool.GetCalls(deviceName, studio));
			}
			return infos;
		}

		public bool GetNdiStreamingState(string deviceName, int accountIndex, int studio)
		{
			// The sender takes its arguments as account index, studio, device name.
			return _ndiService.Sender.IsOutputActive(accountIndex, studio, deviceName);
		}

		/// <summary>
		/// Switching on needs a video license; switching off never does. Inactive with license
		/// turns on with call info text, inactive without license only logs the warning, active
		/// turns off.
		/// </summary>
		public void ToggleNdiStreamingState(string deviceName, int accountIndex, int studio)
		{
			var hasLicense = _videoLicenseManager.HasLicense(deviceName, accountIndex);
			if (!hasLicense)
			{
				_logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio)
					.Warning("Toggle NDI state on account {AccountIndex}: Account has no video license!", accountIndex);
			}
			var set = !_ndiService.Sender.IsOutputActive(accountIndex, studio, deviceName);
			if (set && hasLicense)
			{
				// Text shown with the NDI output, built from the call's display name and city.
				var infoText = GetNdiCallInfoText(deviceName, accountIndex, studio);
				_ndiService.Sender.SetOutputState(accountIndex, studio, deviceName, true, infoText);
			}
			else if (!set)
			{
				_ndiService.Sender.SetOutputState(accountIndex, studio, deviceName, false, "");
			}
		}

		public void SetNDIOutputChannel(int accountIndex, int studio, string deviceName, int ndiChannel)
		{
			// Unlike the toggle, the missing license is only logged and the channel is set
			// regardless.
			var hasLicense = _videoLicenseManager.HasLicense(deviceName, accountIndex);
			if (!hasLicense)
			{
				_logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio)
					.Warning("Toggle NDI output channel on account {AccountIndex}: Account has no video license!", accountIndex);
			}
			_ndiService.Sender.SetOutputChannel(accountIndex, studio, deviceName, ndiChannel);
		}

		public bool GetNDIOutputChannels(int studio, string deviceName, out int[] ndiChannels)
		{
			// Returns the sender's result and its channel list for the studio and device as they
			// are.
			return _ndiService.Sender.GetOutputChannels(studio, deviceName, out ndiChannels);
		}

		//------------------------------------------------------------
		// Connection quality
		//------------------------------------------------------------

		public ConnectionQualitySettings GetConnectionQualitySettings()
		{
			return _remoteQualityMonitor.GetSettings();
		}

		public void SetConnectionQualitySettings(ConnectionQualitySettings settings)
		{
			_remoteQualityMonitor.SetSettings(settings);
		}

		/// <summary>
		/// For WebRTC calls the tool is tried first; if it returns false, or the call belongs to
		/// another tool, the quality bits go to the PBX client, and without a matching client
		/// nothing is applied.
		/// </summary>
		private void ApplyRemoteQuality(CollaborationServerCallInfo call, byte remoteQualityBits)
		{
			if (call.Tool == CollaborationToolType.WEBRTC && TryGetWebRtc(out var webRtcTool))
			{
				if (webRtcTool.SetRemoteQuality(call.HybridDeviceName, call.AccountIndex, remoteQualityBits))
					return;
			}

			if (_pbx.TryGetClientByAccountIndex(call.HybridDeviceName, call.AccountIndex, out var client))
			{
				client.SetRemoteQuality(remoteQualityBits);
			}
		}

		//------------------------------------------------------------
		// Statistics
		//------------------------------------------------------------

		public AudioStatistics GetAudioStatisticsOfCall(string deviceName, int accountIndex)
		{
			// Finds the first call on the device with this account across all tools; null when
			// there is none.
			var serverCall = GetCalls(deviceName).FirstOrDefault(c => c.AccountIndex == accountIndex);
			if (serverCall == null)
				return null;

			// Uses ICollaborationTool only to check that a tool of the call's type is still
			// stored; if it was removed meanwhile the method returns null.
			if (serverCall.Tool == CollaborationToolType.TEAMS && TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.TEAMS, out var teamsTool))
			{
				return teamsTool.GetAudioStatistics(deviceName, accountIndex);
			}

			if (serverCall.Tool == CollaborationToolType.WEBRTC && TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.WEBRTC, out var webrtcTool))
			{
				return webrtcTool.GetAudioStatistics(deviceName, accountIndex);
			}

			if (serverCall.Tool == CollaborationToolType.WHATSAPP && TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.WHATSAPP, out var whatsAppTool))
			{
				return whatsAppTool.GetAudioStatistics(deviceName, accountIndex);
			}

			return null;
		}

		public VideoStatistics GetVideoStatisticsOfCall(string deviceName, int accountIndex)
		{
			// Same lookup and dispatch as GetAudioStatisticsOfCall, returning video statistics
			// instead.
			var serverCall = GetCalls(deviceName).FirstOrDefault(c => c.AccountIndex == accountIndex);
			if (serverCall == null)
				return null;

			if (serverCall.Tool == CollaborationToolType.TEAMS && TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.TEAMS, out var teamsTool))
			{
				return teamsTool.GetVideoStatistics(deviceName, accountIndex);
			}

			if (serverCall.Tool == CollaborationToolType.WEBRTC && TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.WEBRTC, out var webrtcTool))
			{
				return webrtcTool.GetVideoStatistics(deviceName, accountIndex);
			}

			if (serverCall.Tool == CollaborationToolType.WHATSAPP && TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.WHATSAPP, out var whatsAppTool))
			{
				return whatsAppTool.GetVideoStatistics(deviceName, accountIndex);
			}

			return null;
		}

		public async Task<CheckDbConnectionResult> CheckHybridDbConnection(string connectionString)
		{
			// A new database interface is built from the given connection string for each check,
			// and its result is returned unchanged.
			var dbService = new HybridDbInterface(connectionString);
			return await dbService.CheckConnection();
		}

		//------------------------------------------------------------
		// Private methods
		//------------------------------------------------------------

		private ICollaborationTool GetCollaborationToolOfActiveCall(string deviceName, int accountIndex)
		{
			// First tool in dictionary order with an active call for the account, or null.
			return _collaborationTools.Values.FirstOrDefault(tool => tool.IsCallActive(deviceName, accountIndex));
		}

		private CollaborationToolType GetCollaborationToolTypeOfActiveCall(string deviceName, int accountIndex)
		{
			// Yields default(CollaborationToolType), the enum's zero value, when no tool has an
			// active call, and the NDI handlers pass that value on as is.
			return _collaborationTools.Where(c => c.Value.IsCallActive(deviceName, accountIndex)).Select(c => c.Key).FirstOrDefault();
		}

		private IEnumerable<CollaborationServerAccountInfo> GetAccountInfos(IEnumerable<IPbxClient> clients)
		{
			// ToList is needed: with a lazy Select each FirstOrDefault below would build new
			// objects, and the tools added to AvailableTools would be lost.
			var infos = clients.Select(c => new CollaborationServerAccountInfo
			{
				AccountIndex = c.AccountIndex,
				DeviceName = c.DeviceName,
				Studios = c.AllStudios,
				HasMcsTypeFlags = c.LicenseInfo.HasMcsTypeFlags,
				HasTeams = c.LicenseInfo.HasTeams,
				HasWebRTC = c.LicenseInfo.HasWebRTC,
				HasWhatsApp = c.LicenseInfo.HasWhatsApp,
				HasVideo = c.LicenseInfo.HasVideo,
				HasWebRTCInvitationTool = c.LicenseInfo.HasWebRTCInvitationTool
			}).ToList();
			foreach (var tool in _collaborationTools)
			{
				foreach (var account in tool.Value.GetAccounts())
				{
					var accountIndex = account.AccountIndex;
					var deviceName = account.DeviceName;
					// Accounts a tool reports that are not among the given clients are skipped;
					// e.g. if Teams and WebRTC both report account 2 on device X, its
					// AvailableTools gets TEAMS and WEBRTC.
					infos.FirstOrDefault(a => a.AccountIndex == accountIndex && a.DeviceName.Equals(deviceName))?.AvailableTools
						.Add(tool.Key);
				}
			}

			return infos;
		}

		private void CallCreated(CollaborationToolType tool, CollaborationServerCallUpdatedEventArgs e)
		{
			// Both notices go out before CallConnectionEstablished, so subscribers see provider
			// and NDI receiver state already updated for the call.
			_clientVideoProvider.NotifyCallCreated(e.PbxAccountIndex, e.HybridDeviceName, e.Studio);
			_ndiReceiverStateManager.NotifyCallCreated(e.PbxAccountIndex, e.HybridDeviceName, e.Studio);

			CallConnectionEstablished?.Invoke(tool, e);
		}

		private void CallEnded(CollaborationToolType tool, CollaborationServerCallRemovedEventArgs e)
		{
			// Clean-up order is provider, NDI receiver state, video monitor, then NDI output off
			// with empty info text; CallRemoved is raised last.
			_clientVideoProvider.NotifyCallEnded(e.PbxAccountIndex, e.HybridDeviceName);
			_ndiReceiverStateManager.NotifyCallEnded(e.PbxAccountIndex, e.HybridDeviceName, e.Studio);
			_videoReceiveMonitor.CallEnded(e.HybridDeviceName, e.PbxAccountIndex);

			_ndiService.Sender.SetOutputState(e.PbxAccountIndex, e.Studio, e.HybridDeviceName, false, "");
			CallRemoved?.Invoke(tool, e);
		}

		private string GetNdiCallInfoText(string deviceName, int accountIndex, int studio)
		{
			var infoText = "";
			// E.g. display name "Studio Guest" and city "Hamburg" give "Studio Guest - Hamburg";
			// without a city only the name; without a call an empty string.
			var serverCall = GetCalls(deviceName, studio).FirstOrDefault(c => c.AccountIndex == accountIndex);
			if (serverCall != null)
			{
				infoText = serverCall.DisplayName;
				if (!string.IsNullOrEmpty(serverCall.City))
				{
					infoText += " - " + serverCall.City;
				}
			}

			return infoText;
		}

		private void OnNdiVideoReceived(object sender, NdiVideoReceivedEventArgs e)
		{
			_clientVideoProvider.PushNdiVideo(e.DeviceName, e.Studio, e.Video);
		}

		private void OnNdiSenderOnAirStateChanged(bool set, int accountIndex, int studio, string deviceName)
		{
			// Only account, device and on-air flag go into the arguments; the studio is not passed
			// on.
			var tool = GetCollaborationToolTypeOfActiveCall(deviceName, accountIndex);
			var eventArgs = new CollaborationToolNdiStreamStateChangedEventArgs
			{
				PbxAccountIndex = accountIndex,
				HybridDeviceName = deviceName,
				IsActive = set
			};
			NdiStreamStateChanged?.Invoke(tool, eventArgs);
		}

		private void OnNdiSenderOutputChannelSelectionChanged(int ndiChannelIndex, int accountIndex, int studio, string deviceName)
		{
			var tool = GetCollaborationToolTypeOfActiveCall(deviceName, accountIndex);
			var eventArgs = new CollaborationToolNdiChannelSelectionChangedEventArgs()
			{
				PbxAccountIndex = accountIndex,
				HybridDeviceName = deviceName,
				NdiChannelIndex = ndiChannelIndex
			};
			NdiChannelSelectionChanged?.Invoke(tool, eventArgs);
		}

		// Events

		// Teams

		private void OnTeamsCallAdded(CollaborationServerCallUpdatedEventArgs eventArgs)
		{
			CallAdded?.Invoke(CollaborationToolType.TEAMS, eventArgs);
		}

		private void OnTeamsCallConnectionEstablished(CollaborationServerCallUpdatedEventArgs eventArgs)
		{
			CallCreated(CollaborationToolType.TEAMS, eventArgs);
		}

		private void OnTeamsCallRemoved(CollaborationServerCallRemovedEventArgs eventArgs)
		{
			CallEnded(CollaborationToolType.TEAMS, eventArgs);
		}

		private void OnTeamsVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
		{
			// Every frame is reported to the monitor before the license check, so a call without a
			// license still changes receive state, which in turn requests the license; frames are
			// passed on once it is held.
			_videoReceiveMonitor.VideoReceived(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex);
			if (_videoLicenseManager.HasLicense(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex))
			{
				VideoReceived?.Invoke(CollaborationToolType.TEAMS, eventArgs);
			}
		}

		private void OnTeamsVideoKeyFrameNeeded(CollaborationToolVideoKeyFrameNeededEventArgs eventArgs)
		{
			VideoKeyFrameNeeded?.Invoke(CollaborationToolType.TEAMS, eventArgs);
		}

		private void OnTeamsConnectStateUpdated(MsTeamsConnectState state)
		{
			TeamsConnectStateUpdated?.Invoke(state);
		}

		private void OnTeamsBotRegistrationUpdated(Guid registrationId)
		{
			TeamsBotRegistrationUpdated?.Invoke(registrationId);
		}

		private void OnTeamsBotRegistrationRemoved(Guid registrationId)
		{
			TeamsBotRegistrationRemoved?.Invoke(registrationId);
		}

		// WebRTC

		private void OnWebRtcCallAdded(CollaborationServerCallUpdatedEventArgs eventArgs)
		{
			CallAdded?.Invoke(CollaborationToolType.WEBRTC, eventArgs);
		}

		private void OnWebRtcCallConnectionEstablished(CollaborationServerCallUpdatedEventArgs eventArgs)
		{
			CallCreated(CollaborationToolType.WEBRTC, eventArgs);
		}

		private void OnWebRtcCallRemoved(CollaborationServerCallRemovedEventArgs eventArgs)
		{
			CallEnded(CollaborationToolType.WEBRTC, eventArgs);
		}

		private void OnWebRtcVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
		{
			// Same order as for Teams: the monitor sees every frame, subscribers only licensed
			// ones.
			_videoReceiveMonitor.VideoReceived(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex);
			if (_videoLicenseManager.HasLicense(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex))
			{
				VideoReceived?.Invoke(CollaborationToolType.WEBRTC, eventArgs);
			}
		}

		private void OnWebRtcVideoKeyFrameNeeded(CollaborationToolVideoKeyFrameNeededEventArgs eventArgs)
		{
			VideoKeyFrameNeeded?.Invoke(CollaborationToolType.WEBRTC, eventArgs);
		}

		private void OnWebRtcConnectStateUpdated(WebRtcConnectState connectState)
		{
			WebRtcConnectStateUpdated?.Invoke(connectState);
		}

		private void OnWebRtcSessionDescription(string callId, RTCSessionDescriptionInit description)
		{
			WebRtcSessionDescription?.Invoke(callId, description);
		}

		private void OnWebRtcIceCandidate(string callId, RTCIceCandidate candidate)
		{
			WebRtcIceCandidate?.Invoke(callId, candidate);
		}

		private void OnWebRtcInitialized(string callId)
		{
			WebRtcInitialized?.Invoke(callId);
		}

		private void OnWebRtcOnAirStateChanged(string callId, LineAudioStatus onAirState)
		{
			WebRtcOnAirStateChanged?.Invoke(callId, onAirState);
		}

		private void OnWebRtcSettingsChanged()
		{
			WebRtcSettingsChanged?.Invoke();
		}

		private void OnVideoReceiveStateChanged(string deviceName, int accountIndex, bool receiveState)
		{
			_logger.Debug("Video receive state of call with account {AccountIndex} and device {DeviceName} changed to {ReceiveState}.", accountIndex, deviceName, receiveState);
			// Receiving video requests a license for the device and account; stopping releases it
			// again.
			if (receiveState)
			{
				_videoLicenseManager.RequestLicense(deviceName, accountIndex);
			}
			else
			{
				_videoLicenseManager.ReleaseLicense(deviceName, accountIndex);
			}
		}
	}
}
