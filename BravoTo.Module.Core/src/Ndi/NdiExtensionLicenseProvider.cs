using BravoTo.Module.Core.Pbx;
using System;
using System.Linq;

namespace BravoTo.Module.Core.Ndi
{
    /// <summary>
    /// A studio holds a smart panel extension licence while a registered line of its device
    /// announces the studio in its NDI extension studio list.
    /// </summary>
    internal class NdiExtensionLicenseProvider : INdiExtensionLicenseProvider
    {
        private readonly IPbxClientsHandler _pbx;

        public event Action<string> NdiExtensionLicensesUpdated;

        public NdiExtensionLicenseProvider(IPbxClientsHandler pbx)
        {
            _pbx = pbx;
            _pbx.ClientRegistered += client => NdiExtensionLicensesUpdated?.Invoke(client.DeviceName);
            _pbx.ClientRemoved += (_, _, _, deviceName) => NdiExtensionLicensesUpdated?.Invoke(deviceName);
            _pbx.ClientNdiExtensionStudiosUpdated += OnClientNdiExtensionStudiosUpdated;
        }

        public bool LicenseAvailable(string deviceName, int studio)
        {
            return _pbx.GetClients().Any(c => c.DeviceName == deviceName && (c.NdiExtensionStudios?.Contains(studio) ?? false));
        }

        private void OnClientNdiExtensionStudiosUpdated(Guid pbxClientId)
        {
            var client = _pbx.GetClients().FirstOrDefault(c => c.Id == pbxClientId);
            if (client != null)
            {
                NdiExtensionLicensesUpdated?.Invoke(client.DeviceName);
            }
        }
    }
}
