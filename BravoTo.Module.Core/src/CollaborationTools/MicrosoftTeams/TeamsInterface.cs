/*
 * Tracks the Microsoft Teams connection config and its validation state, and fronts a
 * TeamsBotRegistrationManager whose registration, call and video events it re-raises to its own
 * subscribers. SetConfig stores a config and moves the state through INITIALIZING to INITIALIZED
 * or CONFIG_ERROR by checking the server URL and the certificate. It then hands the config to the
 * manager and asks it to start only when validation passed. AddOrUpdateBotRegistration reads the
 * same state, so a registration added before a successful SetConfig is passed with start set to
 * false. Reset and ResetConnectionSettings return the config and state to their initial values,
 * and Dispose detaches from the manager and then disposes it.
 */
using BravoTo.Module.Common.Validation;
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration;
using BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.CloudAccess;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using Microsoft.Graph.Communications.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams
{
    public class TeamsInterface : IDisposable
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Starts as NOT_CONFIGURED and changes through SetConfig, ResetConnectionSettings and
        /// Reset; AddOrUpdateBotRegistration reads it to decide whether a registration is started.
        /// </summary>
        private MsTeamsConnectState _connectState;
        private MsTeamsConfig _config;
        /// <summary>
        /// Codes from the last validation run. GetConnectState clears and refills this one list,
        /// and GetConfigInfo reports it, so it stays empty until SetConfig has validated at least
        /// once.
        /// </summary>
        private readonly IList<MsTeamsConfigErrorCode> _errors = new List<MsTeamsConfigErrorCode>();

        public TeamsBotRegistrationManager BotRegistrations { get; }

        public event TeamsFunctionDelegates.TeamsConnectStateUpdateDelegate ServerConnectStateUpdated;
        public event TeamsFunctionDelegates.TeamsBotRegistrationUpdateDelegate RegistrationUpdated;
        public event TeamsFunctionDelegates.TeamsBotRegistrationUpdateDelegate RegistrationRemoved;
        public event TeamsFunctionDelegates.TeamsCallUpdatedDelegate TeamsCallConnectionEstablished;
        public event TeamsFunctionDelegates.TeamsCallUpdatedDelegate CallAdded;
        public event TeamsFunctionDelegates.TeamsCallRemovedDelegate CallRemoved;
        public event TeamsFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        public event TeamsFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;


        public TeamsInterface(
            TeamsRoutes routes,
            IPbxClientsHandler pbx,
            IVideoLicenseState videoLicenseState,
            IClientVideoProvider clientVideoProvider,
            INdiStreamingService ndiService,
            ILogger logger)
        {
            _logger = logger;
            
            _config = new MsTeamsConfig();
            _connectState = MsTeamsConnectState.NOT_CONFIGURED;

            // The manager gets every dependency passed in here; this class keeps only the logger
            // and the manager itself.
            BotRegistrations = new TeamsBotRegistrationManager(routes, pbx, videoLicenseState, clientVideoProvider, ndiService, _logger);
            // Each manager event goes to a private handler that re-raises the matching public
            // event, so subscribers never need a reference to the manager.
            BotRegistrations.RegistrationUpdated += OnBotRegistrationUpdated;
            BotRegistrations.TeamsCallConnectionEstablished += OnTeamsCallConnectionEstablished;
            BotRegistrations.VideoReceived += OnVideoReceived;
            BotRegistrations.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
            BotRegistrations.CallAdded += OnCallAdded;
            BotRegistrations.CallRemoved += OnCallRemoved;
        }

        /// <summary>
        /// Every forwarding handler is detached before the manager is disposed, so the manager
        /// holds no references back to this object afterwards.
        /// </summary>
        public void Dispose()
        {
            BotRegistrations.RegistrationUpdated -= OnBotRegistrationUpdated;
            BotRegistrations.TeamsCallConnectionEstablished -= OnTeamsCallConnectionEstablished;
            BotRegistrations.VideoReceived -= OnVideoReceived;
            BotRegistrations.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
            BotRegistrations.CallAdded -= OnCallAdded;
            BotRegistrations.CallRemoved -= OnCallRemoved;
            
            BotRegistrations.Dispose();
        }

        /// <summary>
        /// Clears the config and state without raising ServerConnectStateUpdated and removes every
        /// registration from the manager. It then raises RegistrationRemoved for each registration
        /// id taken from GetRegistrationSettings.
        /// </summary>
        public async Task Reset()
        {
            // reset all, set to factory condition
            _config = new MsTeamsConfig();
            _connectState = MsTeamsConnectState.NOT_CONFIGURED;
            var allBotRegistrationIds = BotRegistrations.GetRegistrationSettings().Select(s => s.RegistrationId);
            
            await BotRegistrations.RemoveAllBotRegistrations();
            
            foreach (var registrationId in allBotRegistrationIds)
            {
                RegistrationRemoved?.Invoke(registrationId);
            }
        }

        /// <summary>
        /// Unlike Reset, this raises ServerConnectStateUpdated with NOT_CONFIGURED and keeps the
        /// registrations. The fresh config goes to the manager with start set to false.
        /// </summary>
        public async Task ResetConnectionSettings()
        {
            // reset setting to factory condition
            _config = new MsTeamsConfig();
            _connectState = MsTeamsConnectState.NOT_CONFIGURED;
            UpdateConnectState(_connectState);

            await BotRegistrations.UpdateGlobalConfig(_config, false);
        }

        public async Task SetConfig(MsTeamsConfig config)
        {
            // The config must be stored before validation, because GetConfigErrorCodes reads
            // _config rather than the parameter; subscribers see INITIALIZING first and then the
            // result.
            _config = config;
            UpdateConnectState(MsTeamsConnectState.INITIALIZING);
            
            var connectionState = await GetConnectState();
            UpdateConnectState(connectionState);
            
            // Example: an unreachable server URL yields CONFIG_ERROR, so the manager receives the
            // new config with start false.
            var start = connectionState == MsTeamsConnectState.INITIALIZED;
            await BotRegistrations.UpdateGlobalConfig(_config, start);
        }

        public MsTeamsConfig GetConfig()
        {
            return _config;
        }

        public async Task<UpdateMsTeamsBotResult> AddOrUpdateBotRegistration(TeamsBotRegistrationSettings registrationSettings)
        {
            // start mirrors the last validation result, and the current global _config is always
            // passed along with the registration.
            var start = _connectState == MsTeamsConnectState.INITIALIZED;
            return await BotRegistrations.AddOrUpdateRegistration(registrationSettings, _config, start);
        }

        public async Task RemoveBotRegistration(Guid registrationId)
        {
            await BotRegistrations.RemoveBotRegistration(registrationId);
            
            // The event is raised only after the awaited removal has completed without throwing.
            RegistrationRemoved?.Invoke(registrationId);
        }

        public MsTeamsConfigInfo GetConfigInfo()
        {
            var configInfo = new MsTeamsConfigInfo
            {
                ConnectState = _connectState,
                ConfigErrors = _errors
            };

            return configInfo;
        }

        /// <summary>
        /// Runs every check and collects all failures rather than stopping at the first, so one
        /// config can produce several codes.
        /// </summary>
        private async Task<IEnumerable<MsTeamsConfigErrorCode>> GetConfigErrorCodes()
        { 
            var errors = new List<MsTeamsConfigErrorCode>();

            // SkipLocalServerUrlReachableTest bypasses the network check and counts the URL as
            // reachable.
            var serverUrlReachable = _config.SkipLocalServerUrlReachableTest ? true : await TeamsValidationHelper.CheckServerUrl(_config.ServerUrl, 5, _logger);
            var cert = CertificateValidation.Validate(_config.CertificateThumbprint);
            // The name check runs only for an existing certificate; otherwise certMatch is false.
            var certMatch = cert.Exists ? TeamsValidationHelper.CheckCertificateName(cert.Address, _config.MediaFqdn) : false;

            if (!serverUrlReachable) errors.Add(MsTeamsConfigErrorCode.SERVER_URL_INVALID);

            if (!cert.Exists) errors.Add(MsTeamsConfigErrorCode.CERTIFICATE_NOT_FOUND);
            else
            {
                if (!cert.HasPrivateKey) errors.Add(MsTeamsConfigErrorCode.CERTIFICATE_NO_PRIVATE_KEY_FOUND);
                if (!cert.HasPrivateKeyAccess) errors.Add(MsTeamsConfigErrorCode.CERTIFICATE_NO_PRIVATE_KEY_ACCESS);
                if (cert.IsExpired) errors.Add(MsTeamsConfigErrorCode.CERTIFICATE_EXPIRED);
            }
            
            // Because certMatch is false when no certificate is found, a missing certificate
            // yields both CERTIFICATE_NOT_FOUND and CERTIFICATE_NOT_MATCH_WITH_MEDIA_FQDN.
            if (!certMatch) errors.Add(MsTeamsConfigErrorCode.CERTIFICATE_NOT_MATCH_WITH_MEDIA_FQDN);

            return errors;
        }

        private async Task<MsTeamsConnectState> GetConnectState()
        {
            _errors.Clear();
            _errors.AddRange(await GetConfigErrorCodes());

            // Any error code at all means CONFIG_ERROR; only an empty list gives INITIALIZED.
            if (_errors.Any()) return MsTeamsConnectState.CONFIG_ERROR;
            return MsTeamsConnectState.INITIALIZED;
        }

        private void UpdateConnectState(MsTeamsConnectState connectState, bool sendEvent = true)
        {
            _connectState = connectState;
            if (sendEvent) ServerConnectStateUpdated?.Invoke(_connectState);
        }
        
        /// <summary>
        /// These handlers only re-raise the manager's events with unchanged arguments; the
        /// null-conditional invoke makes each one a no-op when nothing is subscribed.
        /// </summary>
        private void OnBotRegistrationUpdated(Guid registrationId)
        {
            RegistrationUpdated?.Invoke(registrationId);
        }

        private void OnVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            VideoReceived?.Invoke(eventArgs);
        }

        private void OnVideoKeyFrameNeeded(TeamsVideoKeyFrameNeededEventArgs eventArgs)
        {
            VideoKeyFrameNeeded?.Invoke(eventArgs);
        }

        private void OnTeamsCallConnectionEstablished(Guid registrationId, int accountIndex)
        {
            TeamsCallConnectionEstablished?.Invoke(registrationId, accountIndex);
        }

        private void OnCallAdded(Guid registrationId, int accountIndex)
        {
            CallAdded?.Invoke(registrationId, accountIndex);
        }

        private void OnCallRemoved(Guid registrationId, int accountIndex, CallEndedReason reason)
        {
            CallRemoved?.Invoke(registrationId, accountIndex, reason);
        }
    }
}
