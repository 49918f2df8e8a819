/*
 * Keeps Teams bot registrations keyed by registration id and keeps each registration's set of PBX
 * clients in step with the PBX. AddOrUpdate replaces any registration with the same id, seeds the
 * new one with every matching client already known to the PBX, and can initialize it. After that,
 * the PBX's registered, removed and studios-updated events add or drop clients. A client matches a
 * registration when it has Teams enabled and belongs to the registration's device and studio. Each
 * registration's events are re-raised unchanged, so listeners subscribe once on the list rather
 * than on every registration.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.GarvidexTHPbx.Client;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration
{
    /// <summary>
    /// Holds the bot registrations by id and hands each the Teams-enabled lines of its device and
    /// studio as they register with the PBX.
    /// </summary>
    public class TeamsBotRegistrationList
    {
        private readonly IPbxClientsHandler _pbx;
        private readonly IVideoLicenseState _videoLicenseState;
        private readonly INdiStreamingService _ndiService;
        private readonly ILogger _logger;
        /// <summary>
        /// A concurrent dictionary, because the PBX event handlers enumerate it while AddOrUpdate
        /// and Remove change it. Enumerating while another thread adds or removes entries does not
        /// throw.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TeamsBotRegistration> _registrations = new ConcurrentDictionary<Guid, TeamsBotRegistration>();

        public event Action<Guid> RegistrationUpdated;
        public event Action<Guid, int> TeamsCallConnectionEstablished;
        public event TeamsFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        public event TeamsFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;
        public event Action<Guid, int> CallAdded;
        public event Action<Guid, int, CallEndedReason> CallRemoved;

        public TeamsBotRegistrationList(IPbxClientsHandler pbx, IVideoLicenseState videoLicenseState, INdiStreamingService ndiService, ILogger logger)
        {
            _pbx = pbx;
            _videoLicenseState = videoLicenseState;
            _ndiService = ndiService;
            _logger = logger;

            // These subscriptions keep the registrations' client sets current after AddOrUpdate
            // has seeded them from the clients the PBX already has.
            _pbx.ClientRegistered += OnPbxClientRegistered;
            _pbx.ClientRemoved += OnPbxClientRemoved;
            _pbx.ClientStudiosUpdated += OnPbxClientStudiosUpdated;
        }

        public IEnumerable<TeamsBotRegistration> GetRegistrations()
        {
            // ToList copies the values, so callers iterate a fixed list while registrations are
            // added or removed.
            return _registrations.Values.ToList();
        }

        public IEnumerable<TeamsBotRegistration> GetRegistrations(string deviceName)
        {
            // With a null deviceName, this also matches registrations that have no DeviceSpec,
            // because the null-conditional then yields null on both sides.
            return _registrations.Values.Where(r => r.GetSettings().DeviceSpec?.Name == deviceName).ToList();
        }

        public IEnumerable<TeamsBotRegistration> GetRegistrations(string deviceName, int studio)
        {
            // Unlike the one-argument overload, IsRegistrationOf rejects a missing DeviceSpec, so
            // a null deviceName never matches here.
            return _registrations.Values.Where(r => IsRegistrationOf(r, deviceName, studio)).ToList();
        }

        /// <summary>
        /// An existing registration with the same id is terminated and replaced.
        /// </summary>
        public async Task AddOrUpdate(TeamsBotRegistrationSettings settings, MsTeamsConfig config, TeamsRoutes routes, bool connect)
        {
            // Does nothing for an unknown id. Otherwise the old registration is terminated and its
            // events are detached before the new one is built, so two registrations with the same
            // id are never both live.
            await Remove(settings.RegistrationId);

            var registration = new TeamsBotRegistration(settings, config, routes, _videoLicenseState, _ndiService, _logger);
            registration.RegistrationUpdated += OnRegistrationUpdated;
            registration.TeamsCallConnectionEstablished += OnTeamsCallConnectionEstablished;
            registration.VideoReceived += OnVideoReceived;
            registration.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
            registration.CallAdded += OnCallAdded;
            registration.CallRemoved += OnCallRemoved;
            // Stored before the client loop, so a client that registers with the PBX from here on
            // is handed over by OnPbxClientRegistered.
            _registrations[settings.RegistrationId] = registration;

            // Seeds the registration with the clients the PBX already has; later changes arrive
            // through the PBX events.
            foreach (var client in _pbx.GetClients().Where(c => IsClientOf(c, registration)))
            {
                registration.AddPbxClient(client);
            }

            // With connect false, the registration is still stored and given its clients, but
            // Initialize is not called.
            if (connect)
            {
                await registration.Initialize();
            }
            // Raised in both cases, after any Initialize has completed.
            RegistrationUpdated?.Invoke(settings.RegistrationId);
        }

        public async Task Remove(Guid registrationId)
        {
            // TryRemove lets only one of two concurrent Remove calls for the same id get the
            // registration, so it is terminated once.
            if (_registrations.TryRemove(registrationId, out var registration))
            {
                // Terminate is awaited before the handlers are detached, so events raised while it
                // shuts down still reach listeners. Dispose comes last.
                await registration.Terminate();
                registration.RegistrationUpdated -= OnRegistrationUpdated;
                registration.TeamsCallConnectionEstablished -= OnTeamsCallConnectionEstablished;
                registration.VideoReceived -= OnVideoReceived;
                registration.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
                registration.CallAdded -= OnCallAdded;
                registration.CallRemoved -= OnCallRemoved;
                registration.Dispose();
            }
        }

        public async Task RemoveAll()
        {
            // The keys are copied first because Remove changes the dictionary during the loop. The
            // removals run one after another.
            foreach (var registrationId in _registrations.Keys.ToList())
            {
                await Remove(registrationId);
            }
        }

        public void UpdateGlobalConfig(MsTeamsConfig config)
        {
            // Reaches only the registrations stored now; a registration added later gets its
            // config through AddOrUpdate.
            foreach (var registration in _registrations.Values)
            {
                registration.UpdateGlobalConfig(config);
            }
        }

        public bool TryGetRegistrationId(string appId, out Guid registrationId)
        {
            // Returns the first match in dictionary order. A null appId also matches registrations
            // without BotSettings. When nothing matches, the id is Guid.Empty and the result is
            // false.
            var registration = _registrations.Values.FirstOrDefault(r => r.GetSettings().BotSettings?.AppId == appId);
            registrationId = registration?.RegistrationId ?? Guid.Empty;
            return registration != null;
        }

        public bool TryGetRegistrationId(string deviceName, int studio, out Guid registrationId)
        {
            var registration = _registrations.Values.FirstOrDefault(r => IsRegistrationOf(r, deviceName, studio));
            registrationId = registration?.RegistrationId ?? Guid.Empty;
            return registration != null;
        }

        public bool TryGetRegistration(Guid registrationId, out TeamsBotRegistration registration)
        {
            return _registrations.TryGetValue(registrationId, out registration);
        }

        public bool TryGetRegistrationIdWithActiveCall(string deviceName, int accountIndex, out Guid registrationId)
        {
            // Matches on device name plus an account index that one of the registration's current
            // calls uses; the studio is not checked.
            var registration = _registrations.Values.FirstOrDefault(r => r.GetSettings().DeviceSpec?.Name == deviceName
                                                                          && r.GetCurrentCallAccountIndices().Contains(accountIndex));
            registrationId = registration?.RegistrationId ?? Guid.Empty;
            return registration != null;
        }

        private static bool IsRegistrationOf(TeamsBotRegistration registration, string deviceName, int studio)
        {
            var deviceSpec = registration.GetSettings().DeviceSpec;
            return deviceSpec != null && deviceSpec.Name == deviceName && deviceSpec.Studio == studio;
        }

        private static bool IsClientOf(IPbxClient client, TeamsBotRegistration registration)
        {
            var deviceSpec = registration.GetSettings().DeviceSpec;
            // Example: a registration for studio 2 matches a Teams-enabled client of the same
            // device whose AllStudios is {1, 2}, but not one whose AllStudios is {1}.
            return client.EnableMicrosoftTeams && deviceSpec != null && client.DeviceName == deviceSpec.Name && client.AllStudios.Contains(deviceSpec.Studio);
        }

        private void OnPbxClientRegistered(IPbxClient client)
        {
            // Every matching registration gets the client, so several registrations for the same
            // device and studio share it.
            foreach (var registration in _registrations.Values.Where(r => IsClientOf(client, r)))
            {
                registration.AddPbxClient(client);
            }
        }

        private void OnPbxClientRemoved(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName)
        {
            // No matching is done here: every registration is asked to drop the client id, and the
            // account index, studios and device name go unused.
            foreach (var registration in _registrations.Values)
            {
                registration.RemovePbxClient(pbxClientId);
            }
        }

        private void OnPbxClientStudiosUpdated(Guid pbxClientId)
        {
            // Looks up the client's current state. If the PBX no longer lists it, nothing happens,
            // and removal is left to ClientRemoved.
            var client = _pbx.GetClients().FirstOrDefault(c => c.Id == pbxClientId);
            if (client == null)
            {
                return;
            }
            foreach (var registration in _registrations.Values)
            {
                // Re-evaluated for each registration. Example: a client that gains studio 3 is
                // added to the studio 3 registration, and one that loses studio 2 is removed from
                // the studio 2 registration.
                if (IsClientOf(client, registration))
                {
                    registration.AddPbxClient(client);
                }
                else
                {
                    registration.RemovePbxClient(pbxClientId);
                }
            }
        }

        /// <summary>
        /// This handler and the ones below re-raise a registration's event with the same arguments.
        /// </summary>
        private void OnRegistrationUpdated(Guid registrationId)
        {
            RegistrationUpdated?.Invoke(registrationId);
        }

        private void OnTeamsCallConnectionEstablished(Guid registrationId, int accountIndex)
        {
            TeamsCallConnectionEstablished?.Invoke(registrationId, accountIndex);
        }

        private void OnVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            VideoReceived?.Invoke(eventArgs);
        }

        private void OnVideoKeyFrameNeeded(TeamsVideoKeyFrameNeededEventArgs eventArgs)
        {
            VideoKeyFrameNeeded?.Invoke(eventArgs);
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
