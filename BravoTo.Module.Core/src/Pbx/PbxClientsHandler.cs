/*
 * Exposes the PBX wrapper's lines and events through the handler interface. Each wrapper event is
 * forwarded under the handler's own name. Each query reads the wrapper's current client list,
 * which is empty while no PBX runs.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Core.Pbx
{
    /// <summary>
    /// Gives the collaboration tools access to the registered lines of the PBX.
    /// </summary>
    public class PbxClientsHandler : IPbxClientsHandler
    {
        private readonly PbxWrapper _pbx;

        public event Action<IPbxClient> ClientRegistered;
        public event Action<Guid, int, IEnumerable<int>, string> ClientRemoved;
        public event Action Disconnected;
        public event Action<Guid> ClientStudiosUpdated;
        public event Action<Guid> ClientNdiExtensionStudiosUpdated;

        public PbxClientsHandler(PbxWrapper pbx)
        {
            _pbx = pbx;
            // PbxClientAdded is the wrapper event that carries the client object, which
            // ClientRegistered passes on; PbxClientRegistered carries only the id.
            _pbx.PbxClientAdded += client => ClientRegistered?.Invoke(client);
            _pbx.PbxClientRemoved += (id, accountIndex, studios, deviceName) => ClientRemoved?.Invoke(id, accountIndex, studios, deviceName);
            _pbx.PbxDisposed += () => Disconnected?.Invoke();
            _pbx.PbxClientStudiosUpdated += id => ClientStudiosUpdated?.Invoke(id);
            _pbx.PbxClientNdiExtensionStudiosUpdated += id => ClientNdiExtensionStudiosUpdated?.Invoke(id);
        }

        public IEnumerable<IPbxClient> GetClients()
        {
            return _pbx.GetClients();
        }

        public IEnumerable<IPbxClient> GetClientsOfStudio(string deviceName, int studio)
        {
            // ToList takes a snapshot, so later registrations or removals do not change the
            // returned sequence.
            return _pbx.GetClients().Where(c => c.DeviceName == deviceName && c.AllStudios.Contains(studio)).ToList();
        }

        public bool TryGetClientByAccountIndex(string deviceName, int accountIndex, out IPbxClient pbxClient)
        {
            pbxClient = _pbx.GetClients().FirstOrDefault(c => c.DeviceName == deviceName && c.AccountIndex == accountIndex);
            return pbxClient != null;
        }

        public bool TryGetClientOfStudio(string deviceName, int studio, int minAccountIndex, out IPbxClient pbxClient)
        {
            pbxClient = GetClientsOfStudio(deviceName, studio)
                .Where(c => c.AccountIndex >= minAccountIndex)
                .OrderBy(c => c.AccountIndex)
                .FirstOrDefault();
            return pbxClient != null;
        }
    }
}
