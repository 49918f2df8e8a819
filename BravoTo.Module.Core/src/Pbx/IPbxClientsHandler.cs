/*
 * Tracks registered PBX clients, raising events when clients register, are removed, disconnect or
 * have their studios updated. Clients can be looked up by device and studio, or by account index
 * through Try methods that return false when nothing is found.
 */
using BravoTo.Module.GarvidexTHPbx.Client;

using System;
using System.Collections.Generic;


namespace BravoTo.Module.Core.Pbx
{
    public interface IPbxClientsHandler
    {
        event Action<IPbxClient> ClientRegistered;
        event Action<Guid, int, IEnumerable<int>, string> ClientRemoved;
        event Action Disconnected;
        event Action<Guid> ClientStudiosUpdated;
        event Action<Guid> ClientNdiExtensionStudiosUpdated;

        IEnumerable<IPbxClient> GetClients();


        IEnumerable<IPbxClient> GetClientsOfStudio(string deviceName, int studio);


        bool TryGetClientByAccountIndex(string deviceName, int accountIndex, out IPbxClient pbxClient);


        /// <summary>
        /// minAccountIndex sets a lower bound on the account index of the client returned.
        /// </summary>
        bool TryGetClientOfStudio(string deviceName, int studio, int minAccountIndex, out IPbxClient pbxClient);
    }
}
