/*
 * Builds hybrid device, studio and account status models from the collaboration server and
 * republishes its device, PBX-account, call and Teams-bot events as model updates. Devices are
 * expanded into studios numbered from 1 up to the device type's studio count, and studios into
 * account models. Account models combine account capabilities with the account's current call and
 * NDI streaming state. Handlers rebuild the affected model at event time and raise an update only
 * when the lookup still succeeds. Device-added handling runs the async build on the thread pool,
 * so that update can arrive on a different thread from the others.
 */
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.WebHost.Services.Configuator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.WebHost.Models;

namespace BravoTo.WebHost.Services.StatusInfo
{
    public class CollaborationServerHybridDeviceStatusInfo : ICollaborationServerHybridDeviceStatusInfo, IDisposable
    {
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerConfiguration _collaborationServerConfiguration;
        private readonly Serilog.ILogger _logger;

        /// <summary>
        /// Carries the full rebuilt device model, including all studios.
        /// </summary>
        public event Action<HybridDeviceInfo> HybridDeviceUpdated;
        public event Action<string> HybridDeviceRemoved;
        public event Action<HybridDeviceStudioInfo> HybridStudioUpdated;
        public event Action<HybridDeviceAccountInfo> HybridAccountUpdated;
        /// <summary>
        /// Carries the device name and account index of the removed account.
        /// </summary>
        public event Action<string, int> HybridAccountRemoved;

        public CollaborationServerHybridDeviceStatusInfo(
            CollaborationServer collaborationServer, ICollaborationServerConfiguration collaborationServerConfiguration, Serilog.ILogger logger)
        {
            _collaborationServer = collaborationServer;
            _collaborationServerConfiguration = collaborationServerConfiguration;
            _logger = logger;

            _collaborationServer.HybridDeviceAdded += OnHybridDeviceAdded;
            _collaborationServer.HybridDeviceRemoved += OnHybridDeviceRemoved;
            _collaborationServer.PbxAccountRegistered += OnPbxAccountRegistered;
            _collaborationServer.PbxAccountRemoved += OnPbxAccountRemoved;
            _collaborationServer.CollaborationTools.CallAdded += OnCallAdded;
            _collaborationServer.CollaborationTools.CallConnectionEstablished += OnCallConnectionEstablished;
            _collaborationServer.CollaborationTools.CallRemoved += OnCallRemoved;
            _collaborationServer.CollaborationTools.NdiStreamStateChanged += OnNdiStreamingStateChanged;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationUpdated += OnTeamsBotRegistrationUpdated;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationRemoved += OnTeamsBotRegistrationRemoved;
        }

        public void Dispose()
        {
            _collaborationServer.HybridDeviceAdded -= OnHybridDeviceAdded;
            _collaborationServer.HybridDeviceRemoved -= OnHybridDeviceRemoved;
            _collaborationServer.PbxAccountRegistered -= OnPbxAccountRegistered;
            _collaborationServer.PbxAccountRemoved -= OnPbxAccountRemoved;
            _collaborationServer.CollaborationTools.CallAdded -= OnCallAdded;
            _collaborationServer.CollaborationTools.CallConnectionEstablished -= OnCallConnectionEstablished;
            _collaborationServer.CollaborationTools.CallRemoved -= OnCallRemoved;
            _collaborationServer.CollaborationTools.NdiStreamStateChanged -= OnNdiStreamingStateChanged;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationUpdated -= OnTeamsBotRegistrationUpdated;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationRemoved -= OnTeamsBotRegistrationRemoved;
        }

        public async Task<IEnumerable<HybridDeviceInfo>> GetHybridDeviceInfos()
        {
            var deviceConfigs = _collaborationServer.GetHybridDevices();
            var deviceInfos = new List<HybridDeviceInfo>();
            // Devices are built one after another. A device whose type is not in the known device
            // table is added as null.
            foreach (var deviceConfig in deviceConfigs)
            {
                deviceInfos.Add(await GetHybridDeviceInfo(deviceConfig));
            }
            return deviceInfos;
        }

        public async Task<HybridDeviceInfo> GetHybridDeviceInfo(string deviceName)
        {
            var deviceConfig = _collaborationServer.GetHybridDevice(deviceName);
            // Unknown device names return null.
            if (deviceConfig == null) return null;
            return await GetHybridDeviceInfo(deviceConfig);
        }

        public HybridDeviceStudioInfo GetHybridDeviceStudioInfo(string deviceName, int studio)
        {
            // Select is lazy, so GetHybridDeviceAccountInfo runs for each account only when
            // Accounts is enumerated. An account gone by then yields a null entry.
            var accounts = _collaborationServer.CollaborationTools.GetAccounts(deviceName, studio)
                .Select(a => a.AccountIndex)
                .Select(accountIndex => GetHybridDeviceAccountInfo(deviceName, accountIndex, studio));
            return new HybridDeviceStudioInfo() { Studio = studio, DeviceName = deviceName, Accounts = accounts };
        }

        public HybridDeviceAccountInfo GetHybridDeviceAccountInfo(string deviceName, int accountIndex, int studio)
        {
            // Accounts are searched across the whole device, not only this studio. The studio only
            // affects the NDI state read below.
            var accountInfo = _collaborationServer.CollaborationTools.GetAccounts(deviceName)
                .FirstOrDefault(a => a.AccountIndex == accountIndex);
            if (accountInfo == null) return null;

            // First call on the account index, or null when the account has no call.
            var callInfo = _collaborationServer.CollaborationTools.GetCalls(deviceName)
                .FirstOrDefault(c => c.AccountIndex == accountIndex);

            return new HybridDeviceAccountInfo()
            {
                AccountIndex = accountIndex,
                DeviceName = deviceName,
                AvailableTools = accountInfo.AvailableTools,
                HasMcsTypeFlags = accountInfo.HasMcsTypeFlags,
                HasTeams = accountInfo.HasTeams,
                HasWebRTC = accountInfo.HasWebRTC,
                HasWhatsApp = accountInfo.HasWhatsApp,
                HasVideo = accountInfo.HasVideo,
                HasWebRTCInvitationTool = accountInfo.HasWebRTCInvitationTool,
                CallInfo = callInfo == null
                    ? null
                    : new HybridDeviceAccountCallInfo
                    {
                        TargetName = callInfo.DisplayName,
                        Tool = callInfo.Tool,
                        NdiStreamActive = _collaborationServer.CollaborationTools.GetNdiStreamingState(deviceName, accountIndex, studio),
                    }
            };
        }

        private async Task<HybridDeviceInfo> GetHybridDeviceInfo(HybridDeviceConfig deviceConfig)
        {
            // Device types missing from the constant table produce no model.
            if (!Module.Core.Constants.HybridConstants.HybridDevices.TryGetValue(deviceConfig.Type, out var device))
            {
                return null;
            }

            var studioInfos = new List<HybridDeviceStudioInfo>();
            // Studios are 1-based, e.g. a StudioCount of 2 builds studios 1 and 2.
            for (var currentStudio = 1; currentStudio <= device.StudioCount; currentStudio++)
            {
                studioInfos.Add(GetHybridDeviceStudioInfo(deviceConfig.DeviceName, currentStudio));
            }

            var hybridDeviceId = await _collaborationServerConfiguration.GetHybridDeviceIdFromDeviceName(deviceConfig.DeviceName);

            var pbxRegistration = _collaborationServer.GetPbxRegistrationInfos().FirstOrDefault(r => r.DeviceName == deviceConfig.DeviceName);

            return new HybridDeviceInfo
            {
                HybridDeviceId = hybridDeviceId,
                DeviceName = deviceConfig.DeviceName,
                DeviceType = deviceConfig.Type,
                DeviceInfos = device,
                StudioInfos = studioInfos,
                NdiExtensionStudios = pbxRegistration?.NdiExtensionStudios ?? Enumerable.Empty<int>()
            };
        }

        private void OnHybridDeviceAdded(HybridDeviceConfig deviceConfig)
        {
            // The build awaits the configuration lookup, so it runs on the thread pool. Any
            // exception inside stays in the task and is not seen by the raiser of
            // HybridDeviceAdded.
            Task.Run(async() =>
            {
                var deviceInfo = await GetHybridDeviceInfo(deviceConfig);
                if (deviceInfo != null)
                {
                    HybridDeviceUpdated?.Invoke(deviceInfo);
                }
            });
        }

        private void OnHybridDeviceRemoved(HybridDeviceConfig deviceConfig)
        {
            HybridDeviceRemoved?.Invoke(deviceConfig.DeviceName);
        }

        private void OnPbxAccountRegistered(Module.Core.Models.AccountInfo accountInfo)
        {
            // One update per studio of the account, e.g. Studios {1, 2} raises two updates for the
            // same account index. They can differ only in the NDI state inside CallInfo.
            foreach (var studio in accountInfo.Studios)
            {
                var hybridAccountInfo = GetHybridDeviceAccountInfo(accountInfo.DeviceName, accountInfo.AccountIndex, studio);
                if (hybridAccountInfo != null)
                {
                    HybridAccountUpdated?.Invoke(hybridAccountInfo);
                }
            }
        }

        private void OnPbxAccountRemoved(Module.Core.Models.AccountInfo accountInfo)
        {
            HybridAccountRemoved?.Invoke(accountInfo.DeviceName, accountInfo.AccountIndex);
        }

        private void OnCallAdded(CollaborationToolType toolType, CollaborationServerCallUpdatedEventArgs e)
        {
            var hybridAccountInfo = GetHybridDeviceAccountInfo(e.HybridDeviceName, e.PbxAccountIndex, e.Studio);
            if (hybridAccountInfo != null)
            {
                HybridAccountUpdated?.Invoke(hybridAccountInfo);
            }
        }

        private void OnCallConnectionEstablished(CollaborationToolType toolType, CollaborationServerCallUpdatedEventArgs e)
        {
            var hybridAccountInfo = GetHybridDeviceAccountInfo(e.HybridDeviceName, e.PbxAccountIndex, e.Studio);
            if (hybridAccountInfo != null)
            {
                HybridAccountUpdated?.Invoke(hybridAccountInfo);
            }
        }

        private void OnCallRemoved(CollaborationToolType toolType, CollaborationServerCallRemovedEventArgs e)
        {
            var hybridAccountInfo = GetHybridDeviceAccountInfo(e.HybridDeviceName, e.PbxAccountIndex, e.Studio);
            if (hybridAccountInfo != null)
            {
                // CallInfo is cleared before raising, so subscribers see the account without a
                // call whatever GetCalls still returns.
                hybridAccountInfo.CallInfo = null;
                HybridAccountUpdated?.Invoke(hybridAccountInfo);
            }
        }

        private void OnNdiStreamingStateChanged(CollaborationToolType toolType, CollaborationToolNdiStreamStateChangedEventArgs e)
        {
        }

        private void OnTeamsBotRegistrationUpdated(Guid registrationId)
        {
            // Nothing is raised when the Teams tool is not available or no settings exist for the
            // registration id.
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
            {
                var registration = teams.GetBotRegistrationSettings(registrationId);
                if (registration != null)
                {
                    // The whole studio model for the bot's device and studio is rebuilt and sent.
                    var hybridStudioInfo = GetHybridDeviceStudioInfo(registration.DeviceSpec.Name, registration.DeviceSpec.Studio);
                    HybridStudioUpdated?.Invoke(hybridStudioInfo);
                }
            }
        }

        private void OnTeamsBotRegistrationRemoved(Guid registrationId)
        {
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
            {
                // Raises only while settings for the removed id can still be retrieved.
                var registration = teams.GetBotRegistrationSettings(registrationId);
                if (registration != null)
                {
                    var hybridStudioInfo = GetHybridDeviceStudioInfo(registration.DeviceSpec.Name, registration.DeviceSpec.Studio);
                    HybridStudioUpdated?.Invoke(hybridStudioInfo);
                }
            }
        }
    }
}
