/*
 * Contract for hybrid device status: events announce device, studio and account changes, and
 * getters read current device, studio and account info.
 */
using BravoTo.WebHost.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Services.StatusInfo
{
    public interface ICollaborationServerHybridDeviceStatusInfo
    {
        // Devices
        event Action<HybridDeviceInfo> HybridDeviceUpdated;
        event Action<string> HybridDeviceRemoved;

        // Studio
        event Action<HybridDeviceStudioInfo> HybridStudioUpdated;

        // Accounts
        event Action<HybridDeviceAccountInfo> HybridAccountUpdated;
        /// <summary>
        /// Account removal passes a string and an int rather than the account info object.
        /// </summary>
        event Action<string, int> HybridAccountRemoved;

        /// <summary>
        /// Device lookups are asynchronous, while studio and account lookups return synchronously.
        /// </summary>
        Task<IEnumerable<HybridDeviceInfo>> GetHybridDeviceInfos();
        Task<HybridDeviceInfo> GetHybridDeviceInfo(string deviceName);
        HybridDeviceStudioInfo GetHybridDeviceStudioInfo(string deviceName, int studio);
        /// <summary>
        /// The account index comes before the studio argument here.
        /// </summary>
        HybridDeviceAccountInfo GetHybridDeviceAccountInfo(string deviceName, int accountIndex, int studio);
    }
}
