/*
 * Wraps a PbxWrapper and turns its events into this class's own events. Connection changes become
 * a bool status, and client registrations, removals and studio updates become AccountInfo objects.
 * A name-keyed list of hybrid device configs, guarded by one lock, decides whether a registering
 * client is accepted and which PBX clients are dropped when a device goes. SetPbxSettings
 * validates the endpoint, resets the wrapper and initializes it again. Queries for licenses,
 * addresses, accounts and data rates read the wrapper's current clients or registrations on each
 * call, and Dispose detaches the handlers and resets the PBX.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Logging;
using BravoTo.Module.GarvidexTHPbx.Models;
using BravoTo.Module.Core.CollaborationTools;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Pbx;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using static BravoTo.Module.Core.Pbx.PbxFunctionDelegates;

namespace BravoTo.Module.Core.App
{
    /// <summary>
    /// Links the PBX with the collaboration tools, keeps the list of allowed hybrid devices, and
    /// relays PBX events as account and device events.
    /// </summary>
    public class CollaborationServer : IDisposable
    {
        #region - - - - - - Events - - - - - -

        /// <summary>
        /// Raised with true when the wrapper reports the PBX created and with false when it reports
        /// it disposed.
        /// </summary>
        public event PbxConnectionStatusUpdateDelegate PbxConnectionStatusChanged;
        public event FunctionDelegates.PbxAccountUpdateDelegate PbxAccountRegistered;
        public event FunctionDelegates.PbxAccountUpdateDelegate PbxAccountRemoved;
        public event FunctionDelegates.PbxAccountUpdateDelegate PbxAccountStudiosUpdated;
        public event FunctionDelegates.HybridDeviceUpdatedDeleagte HybridDeviceAdded;
        public event FunctionDelegates.HybridDeviceUpdatedDeleagte HybridDeviceRemoved;

        #endregion

        #region - - - - - - Fields - - - - - -

        /// <summary>
        /// Tagged with the global context; the wrapper gets its own logger tagged with the PBX
        /// context.
        /// </summary>
        private readonly ILogger _logger;
        private readonly PbxWrapper _pbx;

        /// <summary>
        /// Hybrid devices allowed to register, matched by DeviceName; AddHybridDevice keeps names
        /// unique by removing any entry with the same name first.
        /// </summary>
        private readonly List<HybridDeviceConfig> _devices;
        /// <summary>
        /// Guards _devices; events are raised outside the lock so handlers may call back into this
        /// class.
        /// </summary>
        private readonly object _devicesLock = new object();

        #endregion

        #region - - - - - - Properties - - - - - -

        /// <summary>
        /// Built over a PbxClientsHandler on the same wrapper, so the tools see the same clients as
        /// this class.
        /// </summary>
        public CollaborationTools.CollaborationTools CollaborationTools { get; }

        #endregion

        #region - - - - - - Constructors - - - - - -

        public CollaborationServer(AccountDefaultSettings accountSettings, ILogger logger)
        {
            _logger = logger.ForContext("context", LogContext.GLOBAL);
            _devices = new List<HybridDeviceConfig>();

            var pbxLogger = logger.ForContext("context", LogContext.PBX);
            _pbx = new PbxWrapper(accountSettings, pbxLogger);
            // Every handler attached here is detached in Dispose; each one is a private method in
            // the last region.
            _pbx.PbxCreated += OnPbxConnected;
            _pbx.PbxDisposed += OnPbxDisconnected;
            _pbx.PbxClientTriesRegistering += OnPbxClientTriesRegistering;
            _pbx.PbxClientRegistered += OnPbxClientRegistered;
            _pbx.PbxClientRemoved += OnPbxClientRemoved;
            _pbx.PbxClientStudiosUpdated += OnPbxClientStudiosUpdated;

            var clientsHandler = new Pbx.PbxClientsHandler(_pbx);
            CollaborationTools = new CollaborationTools.CollaborationTools(clientsHandler, _logger);
        }

        #endregion

        #region - - - - - - IDisposable Support - - - - -

        public void Dispose()
        {
            _pbx.PbxCreated -= OnPbxConnected;
            _pbx.PbxDisposed -= OnPbxDisconnected;
            _pbx.PbxClientTriesRegistering -= OnPbxClientTriesRegistering;
            _pbx.PbxClientRegistered -= OnPbxClientRegistered;
            _pbx.PbxClientRemoved -= OnPbxClientRemoved;
            _pbx.PbxClientStudiosUpdated -= OnPbxClientStudiosUpdated;
            // Handlers are detached before the reset, so any events the reset triggers no longer
            // reach this server's subscribers; the device list is left as it is.
            _pbx.ResetPbx();
        }

        #endregion

        #region - - - - - - PBX connection - - - - - -

        /// <summary>
        /// Checks and parses the settings, then restarts the PBX on the new endpoint; for example
        /// Port 70000 throws ArgumentException, and text that is not an IP address makes
        /// IPAddress.Parse throw, both before the running PBX is touched.
        /// </summary>
        public void SetPbxSettings(PbxSettings pbxSettings)
        {
            if (pbxSettings == null)
            {
                throw new ArgumentNullException();
            }

            // Port 0 passes this check.
            if (string.IsNullOrEmpty(pbxSettings.Ip) || pbxSettings.Port < 0 || pbxSettings.Port > 65535)
            {
                throw new ArgumentException();
            }

            // Parsing happens before the reset, so an invalid address throws without stopping the
            // running PBX.
            IPEndPoint pbxEndpoint = new IPEndPoint(IPAddress.Parse(pbxSettings.Ip), pbxSettings.Port);
            _pbx.ResetPbx();

            try
            {
                // If initialization throws, the exception reaches the caller after the old PBX has
                // already been reset.
                _pbx.InitializePbx(pbxEndpoint);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stops the PBX but keeps the device list, so allowed devices are still accepted after a
        /// later SetPbxSettings.
        /// </summary>
        public void ResetPbx()
        {
            _pbx.ResetPbx();
        }

        #endregion

        #region - - - - - - HybridServer - - - - - -

        /// <summary>
        /// Returns a copy so callers can enumerate without holding the lock.
        /// </summary>
        public IEnumerable<HybridDeviceConfig> GetHybridDevices()
        {
            lock (_devicesLock)
            {
                return _devices.ToList();
            }
        }

        public HybridDeviceConfig GetHybridDevice(string deviceName)
        {
            lock (_devicesLock)
            {
                // Exact, case-sensitive name match; returns null when no device has that name.
                return _devices.FirstOrDefault(d => d.DeviceName.Equals(deviceName));
            }
        }

        public void AddHybridDevice(HybridDeviceConfig deviceInfo)
        {
            // The null check runs first, so the null-conditional on DeviceName never sees null.
            if (deviceInfo == null || string.IsNullOrEmpty(deviceInfo?.DeviceName))
            {
                return;
            }

            // Replaces an existing device of the same name, which also removes its PBX clients and
            // raises HybridDeviceRemoved before HybridDeviceAdded.
            RemoveHybridDevice(deviceInfo.DeviceName);
            lock (_devicesLock)
            {
                // Between the removal above and this add the name is briefly absent, so a
                // registration attempt in that gap is refused.
                _devices.Add(deviceInfo);
            }

            HybridDeviceAdded?.Invoke(deviceInfo);
        }

        public void RemoveHybridDevice(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return;
            }

            HybridDeviceConfig deviceInfo;
            lock (_devicesLock)
            {
                // Only the first match is removed, which is enough because AddHybridDevice never
                // stores two entries with the same name.
                deviceInfo = _devices.FirstOrDefault(d => d.DeviceName.Equals(deviceName));
                if (deviceInfo != null)
                {
                    _devices.Remove(deviceInfo);
                }
            }

            if (deviceInfo != null)
            {
                // Runs after the entry has left the list, so a client of this device that tries to
                // register again from here on is refused.
                _pbx.RemoveClientsOfDevice(deviceName);
                HybridDeviceRemoved?.Invoke(deviceInfo);
            }
        }

        /// <summary>
        /// No HybridDeviceRemoved event is raised here, unlike RemoveHybridDevice.
        /// </summary>
        public void RemoveAllHybridDevices()
        {
            List<HybridDeviceConfig> devices;
            lock (_devicesLock)
            {
                devices = _devices.ToList();
                // Snapshot and clear happen together under the lock so client removal can run
                // outside it.
                _devices.Clear();
            }

            foreach (var device in devices)
            {
                _pbx.RemoveClientsOfDevice(device.DeviceName);
            }
        }

        /// <summary>
        /// Falls back to an empty LicenseInfo when no client uses the device; the overload below
        /// returns null instead.
        /// </summary>
        public LicenseInfo GetLicenseInfo(string deviceName)
        {
            // The first client with the name wins whatever its account index, so with several
            // accounts on one device the result depends on the wrapper's client order.
            var client = _pbx.GetClients().FirstOrDefault(c => c.DeviceName == deviceName);
            return client?.LicenseInfo ?? new LicenseInfo();
        }

        public LicenseInfo GetLicenseInfo(string deviceName, int accountIndex)
        {
            // Unlike the overload above, this matches the account index as well.
            IPbxClient pbxClient = _pbx.GetClients().FirstOrDefault(c => c.DeviceName == deviceName && c.AccountIndex == accountIndex);
            return pbxClient?.LicenseInfo;
        }

        /// <summary>
        /// Returns an empty string and port 0 when no client uses the device or it has no remote
        /// endpoint.
        /// </summary>
        public void GetHybridAddress(string deviceName, out string ip, out int port)
        {
            ip = "";
            port = 0;
            var client = _pbx.GetClients().FirstOrDefault(c => c.DeviceName == deviceName);
            if (client != null)
            {
                ip = client.RemoteEndPoint?.Address.ToString() ?? "";
                port = client.RemoteEndPoint?.Port ?? 0;
            }
        }

        #endregion

        #region - - - - - - Get PBX information - - - - - -

        public PbxSettings GetPbxSettings()
        {
            // The endpoint is read once so address and port come from the same object; a null
            // endpoint gives Ip "" and Port 0.
            IPEndPoint endpoint = _pbx.LocalEndPoint;
            return new PbxSettings()
            {
                Ip = endpoint?.Address?.ToString() ?? "",
                Port = endpoint?.Port ?? 0,
            };
        }

        public IEnumerable<AccountInfo> GetRegisteredPbxAccounts()
        {
            // The registration infos are fetched now, but Select is deferred, so new AccountInfo
            // objects are built each time the result is enumerated.
            return _pbx.GetRegistrationInfos().Select(c => new AccountInfo()
            {
                AccountIndex = c.AccountIndex,
                Studios = c.Studios,
                DeviceName = c.DeviceName,
                
            });
        }

        public bool GetPbxConnectState()
        {
            return _pbx.IsRunning;
        }

        public PbxRegistrationInfo[] GetPbxRegistrationInfos()
        {
            return _pbx.GetRegistrationInfos();
        }

        /// <summary>
        /// Sums the rates of all clients; both stay zero while the PBX is not running.
        /// </summary>
        public void GetPbxAudioDataRates(out long txInBitsPerSecond, out long rxInBitsPerSecond)
        {
            // Example: two clients reporting tx of 64000 and 128000 give txInBitsPerSecond 192000;
            // rx is summed the same way.
            txInBitsPerSecond = 0;
            rxInBitsPerSecond = 0;
            if (_pbx.IsRunning)
            {
                foreach (var client in _pbx.GetClients())
                {
                    client.GetAudioDataRates(out long tx, out long rx);
                    txInBitsPerSecond += tx;
                    rxInBitsPerSecond += rx;
                }
            }
        }

        public PbxTrafficRecorder GetPbxTrafficRecorder()
        {
            return _pbx.GetPbxTrafficRecorder();
        }

        #endregion

        #region - - - - - - CollaborationServer/PBX interaction

        private void OnPbxConnected()
        {
            PbxConnectionStatusChanged?.Invoke(true);
        }

        private void OnPbxDisconnected()
        {
            PbxConnectionStatusChanged?.Invoke(false);
        }

        /// <summary>
        /// Only devices added through AddHybridDevice may register; the name match is exact and
        /// case sensitive.
        /// </summary>
        private void OnPbxClientTriesRegistering(string deviceName, int acountIndex, string userName)
        {
            bool allowRegistration;
            lock (_devicesLock)
            {
                // The decision is made under the lock, but the response is sent outside it.
                allowRegistration = _devices.Any(d => d.DeviceName.Equals(deviceName));
            }

            // The answer is keyed by userName; the account index is not used in the decision.
            _pbx.SendRegisterResponse(userName, allowRegistration);
        }

        private void OnPbxClientRegistered(Guid pbxClientId)
        {
            // If the registration is no longer listed when the event is handled, no
            // PbxAccountRegistered is raised.
            if (TryGetAccountInfo(pbxClientId, out AccountInfo accountInfo))
            {
                PbxAccountRegistered?.Invoke(accountInfo);
            }
        }

        private void OnPbxClientStudiosUpdated(Guid pbxClientId)
        {
            if (TryGetAccountInfo(pbxClientId, out AccountInfo accountInfo))
            {
                // Subscribers get a fresh AccountInfo carrying the studios as the registration
                // reports them at this moment.
                PbxAccountStudiosUpdated?.Invoke(accountInfo);
            }
        }

        private bool TryGetAccountInfo(Guid pbxClientId, out AccountInfo accountInfo)
        {
            accountInfo = null;
            // Looks the client up by Id among the current registrations; the result is copied into
            // a new AccountInfo so subscribers do not hold the registration object itself.
            var registrationInfo = _pbx.GetRegistrationInfos().FirstOrDefault(c => c.Id == pbxClientId);
            if (registrationInfo != null)
            {
                accountInfo = new AccountInfo()
                {
                    AccountIndex = registrationInfo.AccountIndex,
                    Studios = registrationInfo.Studios,
                    DeviceName = registrationInfo.DeviceName
                };
            }
            // False means no registration with that Id, and accountInfo stays null.
            return accountInfo != null;
        }

        /// <summary>
        /// Built from the event arguments because the registration may no longer be present to look
        /// up.
        /// </summary>
        private void OnPbxClientRemoved(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName)
        {
            AccountInfo accountInfo = new AccountInfo()
            {
                AccountIndex = accountIndex,
                Studios = studios,
                DeviceName = deviceName
            };
            // Raised for every removal the wrapper reports, including those caused by
            // RemoveHybridDevice and RemoveAllHybridDevices.
            PbxAccountRemoved?.Invoke(accountInfo);
        }

        #endregion
    }
}
