/*
 * Decides whether an account on a device may use video. When the client's license info has
 * HasMcsTypeFlags, the answer is simply HasVideo and nothing is tracked. Otherwise slots come from
 * an in-memory list that allows at most VideoCount entries per device name, and the list is
 * guarded by locking it. HasLicense checks for a slot and otherwise tries to attach one, while
 * ReleaseLicense frees a slot.
 */
using System.Collections.Generic;
using System.Linq;

using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Core.Pbx;

using Serilog;

namespace BravoTo.Module.Core.Services.VideoLicense
{
    internal class VideoLicenseManager : IVideoLicenseManager, IVideoLicenseState
    {
        private readonly IPbxClientsHandler _pbxClientsHandler;

        private readonly ILogger _logger;

        /// <summary>
        /// One entry per device and account that holds a slot; every read and write locks on this
        /// list.
        /// </summary>
        private readonly IList<VideoClient> _clients;

        public VideoLicenseManager(IPbxClientsHandler pbxClientsHandler, ILogger logger)
        {
            _pbxClientsHandler = pbxClientsHandler;

            _logger = logger;

            _clients = new List<VideoClient>();
        }

        /// <summary>
        /// Returns false when the account is unknown to the handler; otherwise returns true if the
        /// account already holds a slot or a free slot could be attached.
        /// </summary>
        public bool RequestLicense(string deviceName, int accountIndex)
        {
            if (!_pbxClientsHandler.TryGetClientByAccountIndex(deviceName, accountIndex, out var client))
            {
                return false;
            }

            if (client.LicenseInfo.HasMcsTypeFlags)
            {
                return client.LicenseInfo.HasVideo;
            }

            // An account that already holds a slot gets true without a second entry, so it never
            // uses two slots.
            if (LicenseAvailable(deviceName, accountIndex))
            {
                return true;
            }

            var videoCount = client.LicenseInfo.VideoCount;

            var requested = false;

            lock (_clients)
            {
                // Counts slots per device name. With VideoCount 2 and accounts 0 and 1 attached,
                // account 3 is refused until one of them is released.
                if (_clients.Count(c => c.DeviceName == deviceName) < videoCount)
                {
                    _logger.Debug("Attach video license to account {AccountIndex} of device {DeviceName}.", accountIndex, deviceName);

                    _clients.Add(new VideoClient { DeviceName = deviceName, AccountIndex =  accountIndex });

                    requested = true;
                }
            }

            return requested;
        }

        /// <summary>
        /// If the client is not found, any existing entry is still removed, so the slot is freed
        /// even after the account disappears.
        /// </summary>
        public void ReleaseLicense(string deviceName, int accountIndex)
        {
            if (_pbxClientsHandler.TryGetClientByAccountIndex(deviceName, accountIndex, out var client))
            {
                if (client.LicenseInfo.HasMcsTypeFlags)
                {
                    return;
                }
            }

            lock (_clients)
            {
                var video = _clients.FirstOrDefault(c => c.DeviceName == deviceName && c.AccountIndex == accountIndex);
                if (video != null)
                {
                    _logger.Debug("Release video license from account {AccountIndex} of device {DeviceName}.", accountIndex, deviceName);

					_clients.Remove(video);
                }
            }
        }

        public bool HasLicense(string deviceName, int accountIndex)
        {
            if (_pbxClientsHandler.TryGetClientByAccountIndex(deviceName, accountIndex, out var client))
            {
                if (client.LicenseInfo.HasMcsTypeFlags)
                {
                    return client.LicenseInfo.HasVideo;
                }
            }

            if (LicenseAvailable(deviceName, accountIndex))
            {
                return true;
            }

            // Attaches a slot on demand, so asking whether an account has a license can itself use
            // up a slot.
            return RequestLicense(deviceName, accountIndex);
        }

        private bool LicenseAvailable(string deviceName, int accountIndex)
        {
            lock (_clients)
            {
                return _clients.Any(c => c.DeviceName == deviceName && c.AccountIndex == accountIndex);
            }
        }

        private class VideoClient
        {
            public string DeviceName { get; set; }

            public int AccountIndex { get; set; }
        }
    }
}
