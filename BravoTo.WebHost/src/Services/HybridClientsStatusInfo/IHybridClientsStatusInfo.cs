/*
 * Contract for tracking connected hybrid clients: events push connections, updates, disconnections
 * and batched stats, while getters query current state on demand.
 */
using BravoTo.WebHost.Models;
using System;
using System.Collections.Generic;
using WebRtcNativeSharp.Models;

namespace BravoTo.WebHost.Services.HybridClientsStatusInfo
{
    public interface IHybridClientsStatusInfo
    {
        event Action<HybridClientInfo> ClientConnected;
        event Action<HybridClientInfo> ClientUpdated;
        /// <summary>
        /// Disconnection passes only the connection id string, unlike connect and update, which
        /// pass full client info.
        /// </summary>
        event Action<string> ClientDisconnected;
        event Action<IEnumerable<HybridClientConnectionStats>> ClientConnectionStats;
        WebRtcStats GetClientConnectionStats(string connectionId, short lineIndex);
        IEnumerable<HybridClientInfo> GetClientsInfo();
        HybridClientInfo GetClientInfoById(string connectionId);
    }
}
