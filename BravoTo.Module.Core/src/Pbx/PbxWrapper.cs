/*
 * Keeps at most one running PBX in _pbx. InitializePbx builds the account setup from the
 * configured user name and password patterns, creates the PBX, attaches the relay handlers and
 * publishes it under the lock. ResetPbx takes it out under the same lock before disposing it. The
 * PBX's client events are re-raised as the wrapper's own events. Queries and commands read _pbx at
 * call time, so while nothing runs they return null or an empty sequence, or do nothing.
 * PbxCreated and PbxDisposed are raised outside the lock once the change is complete.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Logging;
using BravoTo.Module.GarvidexTHPbx.Models;
using BravoTo.Module.Core.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BravoTo.Module.Core.Pbx
{
    /// <summary>
    /// Owns the PBX (SIP registrar) of the server: starts it on an endpoint with the account
    /// patterns, stops it, and relays its client events.
    /// </summary>
    public class PbxWrapper
    {
        private readonly AccountDefaultSettings _accountSettings;
        private readonly ILogger _logger;
        private readonly object _pbxLock = new object();
        /// <summary>
        /// Null whenever no PBX runs; IsRunning and LocalEndPoint are derived from it.
        /// </summary>
        private GarvidexTHPbx.Pbx _pbx;

        public event Action PbxCreated;
        public event Action PbxDisposed;
        public event Action<string, int, string> PbxClientTriesRegistering;
        public event Action<Guid> PbxClientRegistered;
        public event Action<Guid, int, IEnumerable<int>, string> PbxClientRemoved;
        public event Action<Guid> PbxClientStudiosUpdated;
        public event Action<Guid> PbxClientNdiExtensionStudiosUpdated;
        /// <summary>
        /// Raised with the client itself, before PbxClientRegistered.
        /// </summary>
        public event Action<IPbxClient> PbxClientAdded;

        public IPEndPoint LocalEndPoint => _pbx?.LocalEndPoint;

        public bool IsRunning => _pbx != null;

        public PbxWrapper(AccountDefaultSettings accountSettings, ILogger logger)
        {
            _accountSettings = accountSettings;
            _logger = logger;
        }

        public void InitializePbx(IPEndPoint endPoint)
        {
            var accountSetup = new SIPAccountSetup
            {
                UserNamePattern = _accountSettings.UserNamePattern,
                PasswordPattern = _accountSettings.PasswordPattern
            };

            // Handlers are attached before the instance is stored in _pbx, so once other callers
            // can reach it through the wrapper, its events are already relayed.
            lock (_pbxLock)
            {
                var pbx = new GarvidexTHPbx.Pbx(endPoint, accountSetup, _logger);
                pbx.ClientTriesRegistering += OnClientTriesRegistering;
                pbx.ClientRegistered += OnClientRegistered;
                pbx.ClientRemoved += OnClientRemoved;
                pbx.ClientStudiosUpdated += OnClientStudiosUpdated;
                pbx.ClientNdiExtensionStudiosUpdated += OnClientNdiExtensionStudiosUpdated;
                _pbx = pbx;
            }

            _logger.Information("PBX started on {EndPoint}.", endPoint);
            PbxCreated?.Invoke();
        }

        public void ResetPbx()
        {
            GarvidexTHPbx.Pbx pbx;
            // Swapping the field out under the lock hands the instance to only one of several
            // concurrent callers, so it is disposed once; the others see null and return.
            lock (_pbxLock)
            {
                // The field is cleared before Dispose, so handlers of the removal events raised
                // while disposing already see IsRunning false and an empty GetClients.
                pbx = _pbx;
                _pbx = null;
            }
            if (pbx == null)
            {
                return;
            }

            // Disposed while the handlers are still attached, so every line is reported as removed
            // before the PBX is gone.
            pbx.Dispose();
            pbx.ClientTriesRegistering -= OnClientTriesRegistering;
            pbx.ClientRegistered -= OnClientRegistered;
            pbx.ClientRemoved -= OnClientRemoved;
            pbx.ClientStudiosUpdated -= OnClientStudiosUpdated;
            pbx.ClientNdiExtensionStudiosUpdated -= OnClientNdiExtensionStudiosUpdated;

            _logger.Information("PBX stopped.");
            PbxDisposed?.Invoke();
        }

        public void RemoveClientsOfDevice(string deviceName)
        {
            // The field is read once, so a concurrent ResetPbx cannot turn it null partway
            // through.
            var pbx = _pbx;
            if (pbx == null)
            {
                return;
            }
            // ToList copies the matching lines first, so removing them does not alter the sequence
            // being enumerated.
            foreach (var client in pbx.GetInternalClients().Where(c => c.DeviceName == deviceName).ToList())
            {
                pbx.RemoveInternalSIPClient(client.Id);
            }
        }

        public IEnumerable<IPbxClient> GetClients()
        {
            return _pbx?.GetInternalClients() ?? Enumerable.Empty<IPbxClient>();
        }

        public PbxRegistrationInfo[] GetRegistrationInfos()
        {
            // Null studio lists become empty sequences, so consumers can enumerate them without a
            // null check; ToArray fixes the result at call time.
            return GetClients().Select(c => new PbxRegistrationInfo
            {
                Id = c.Id,
                DeviceName = c.DeviceName,
                AccountIndex = c.AccountIndex,
                EndPoint = c.RemoteEndPoint,
                Studios = c.AllStudios ?? Enumerable.Empty<int>(),
                NdiExtensionStudios = c.NdiExtensionStudios ?? Enumerable.Empty<int>()
            }).ToArray();
        }

        public void SendRegisterResponse(string user, bool allowRegister)
        {
            _pbx?.SendFinalRegisterResponse(user, allowRegister);
        }

        public PbxTrafficRecorder GetPbxTrafficRecorder()
        {
            return _pbx?.GetTrafficRecorder();
        }

        private void OnClientTriesRegistering(string deviceName, IEnumerable<int> studios, int accountIndex, string user)
        {
            // The attempt's studio list is not passed on; subscribers get the device name, account
            // index and user.
            PbxClientTriesRegistering?.Invoke(deviceName, accountIndex, user);
        }

        private void OnClientRegistered(IPbxClient client)
        {
            PbxClientAdded?.Invoke(client);
            PbxClientRegistered?.Invoke(client.Id);
        }

        private void OnClientRemoved(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName)
        {
            PbxClientRemoved?.Invoke(pbxClientId, accountIndex, studios, deviceName);
        }

        private void OnClientStudiosUpdated(Guid pbxClientId)
        {
            PbxClientStudiosUpdated?.Invoke(pbxClientId);
        }

        private void OnClientNdiExtensionStudiosUpdated(Guid pbxClientId)
        {
            PbxClientNdiExtensionStudiosUpdated?.Invoke(pbxClientId);
        }
    }
}
