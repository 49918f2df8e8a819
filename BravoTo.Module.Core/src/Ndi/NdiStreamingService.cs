/*
 * Coordinates NDI sending and receiving per device and studio, keeping the last configuration
 * given for each (DeviceName, Studio) pair in a list. UpdateConfig compares an incoming
 * configuration with the stored one to decide whether the sender service, the receiver service or
 * both need updating, then replaces the stored entry. Receiver start and stop requests arrive
 * through SetReceiverState or as events from the receiver state manager. License updates reconcile
 * running receivers and sender settings for one device. Dispose only detaches the three event
 * handlers and does not dispose the sender or receiver services.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Ndi.Receiver;
using BravoTo.Module.Core.Ndi.Sender;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Core.Ndi
{
    internal class NdiStreamingService : INdiStreamingService
    {
        private readonly INdiExtensionLicenseProvider _licenseProvider;
        private readonly INdiReceiverStateManager _receiverStateManager;
        private readonly ILogger _logger;
        private readonly NdiSenderService _sender;
        private readonly NdiStudioReceiver _receiver;
        /// <summary>
        /// This list holds at most one entry per (DeviceName, Studio) pair, because UpdateConfig
        /// removes any match before adding.
        /// </summary>
        private readonly List<NdiConfig> _configs = new List<NdiConfig>();

        public INdiSenderService Sender => _sender;
        public INdiReceiverService Receiver => _receiver;

        public NdiStreamingService(INdiExtensionLicenseProvider licenseProvider, INdiReceiverStateManager receiverStateManager, ILogger logger)
        {
            _licenseProvider = licenseProvider;
            _receiverStateManager = receiverStateManager;
            _logger = logger;
            _sender = new NdiSenderService(licenseProvider, logger);
            _receiver = new NdiStudioReceiver(licenseProvider, logger);

            _licenseProvider.NdiExtensionLicensesUpdated += OnNdiExtensionLicensesUpdated;
            _receiverStateManager.StartReceive += OnStartReceive;
            _receiverStateManager.StopReceive += OnStopReceive;
        }

        public void Dispose()
        {
            _licenseProvider.NdiExtensionLicensesUpdated -= OnNdiExtensionLicensesUpdated;
            _receiverStateManager.StartReceive -= OnStartReceive;
            _receiverStateManager.StopReceive -= OnStopReceive;
        }

        public void LineRegistered(string deviceName, int accountIndex, IEnumerable<int> studios)
        {
            // Studios with no stored config get a fresh config carrying only device and studio. A
            // studio that appears twice in the sequence makes ToDictionary throw
            // ArgumentException.
            var accountConfigs = studios.ToDictionary(studio => studio, studio => GetConfig(deviceName, studio));
            _sender.LineRegistered(accountIndex, deviceName, accountConfigs);
        }

        public void LineRemoved(string deviceName, int accountIndex)
        {
            _sender.LineRemoved(accountIndex, deviceName);
        }

        public void UpdateConfig(NdiConfig config)
        {
            // Both checks must run before the list changes, because they compare against the
            // stored entry that is replaced below.
            bool senderConfigChanged = SenderConfigChanged(config);
            bool receiverConfigChanged = ReceiverConfigChanged(config);

            if (TryGetConfig(config.DeviceName, config.Studio, out var configToRemove))
            {
                _configs.Remove(configToRemove);
            }
            _configs.Add(config);

            // For example, a config that differs from the stored one only in NdiSourceUrl updates
            // only the receiver. A pair with no stored config counts as changed for both services.
            if (senderConfigChanged)
            {
                _sender.UpdateConfig(config);
            }
            if (receiverConfigChanged)
            {
                _receiver.UpdateConfig(config);
            }
        }

        public void ResetConfig(string deviceName, int studio)
        {
            if (TryGetConfig(deviceName, studio, out var configToRemove))
            {
                _configs.Remove(configToRemove);
            }

            // Both services are reset even when no config was stored for the pair.
            _sender.ResetConfig(deviceName, studio);
            _receiver.ResetConfig(deviceName, studio);
        }

        public void ResetAllConfigs()
        {
            _configs.Clear();
            _sender.ResetAllConfigs();
            _receiver.ResetAllConfigs();
        }

        public void SetReceiverState(string deviceName, int studio, bool receive)
        {
            if (receive)
            {
                // Starting needs a stored config, and without one the request is ignored. Unlike
                // OnStartReceive, this path does not check for an empty NdiSourceUrl.
                if (TryGetConfig(deviceName, studio, out var config))
                {
                    _receiver.Start(config);
                }
            }
            else
            {
                _receiver.Stop(deviceName, studio);
            }
        }

        private bool TryGetConfig(string deviceName, int studio, out NdiConfig config)
        {
            config = _configs.FirstOrDefault(c => c.DeviceName == deviceName && c.Studio == studio);
            return config != null;
        }

        private NdiConfig GetConfig(string deviceName, int studio)
        {
            // The default config built here is not added to the list.
            var config = _configs.FirstOrDefault(c => c.DeviceName == deviceName && c.Studio == studio);
            if (config == null)
            {
                config = new NdiConfig
                {
                    DeviceName = deviceName,
                    Studio = studio,
                };
            }
            return config;
        }

        private bool SenderConfigChanged(NdiConfig newConfig)
        {
            if (!TryGetConfig(newConfig.DeviceName, newConfig.Studio, out var oldConfig))
            {
                return true;
            }
            // Only these four fields matter to the sender, so differences in other fields do not
            // trigger a sender update.
            return newConfig.SenderName != oldConfig.SenderName ||
                newConfig.LogoFilePath != oldConfig.LogoFilePath ||
                newConfig.UseMultiLineSender != oldConfig.UseMultiLineSender ||
                newConfig.SenderTextFilesBasePath != oldConfig.SenderTextFilesBasePath;
        }

        private bool ReceiverConfigChanged(NdiConfig newConfig)
        {
            if (!TryGetConfig(newConfig.DeviceName, newConfig.Studio, out var oldConfig))
            {
                return true;
            }
            return newConfig.NdiSourceUrl != oldConfig.NdiSourceUrl;
        }

        private void OnNdiExtensionLicensesUpdated(string deviceName)
        {
            // This is a deferred query, so each foreach below re-reads the list.
            var configsForDevice = _configs.Where(c => c.DeviceName == deviceName);
            // The list is materialized before any receiver is stopped. A receiver stopped in the
            // first loop therefore still counts as present in the second loop and is not
            // restarted.
            var receiversForDevice = _receiver.GetReceivers().Where(r => r.DeviceName == deviceName).ToList();

            foreach (var receiver in receiversForDevice)
            {
                // Receivers whose studio no longer has a license are stopped.
                if (!_licenseProvider.LicenseAvailable(deviceName, receiver.Studio))
                {
                    _receiver.Stop(deviceName, receiver.Studio);
                }
            }

            foreach (var config in configsForDevice)
            {
                bool receiverDefined = !string.IsNullOrEmpty(config.NdiSourceUrl);
                // Configs that have a source URL but no receiver in the snapshot are started, and
                // licensing is not checked for them here.
                bool receiverAvailable = receiversForDevice.Any(r => r.DeviceName == deviceName && r.Studio == config.Studio);
                if (receiverDefined && !receiverAvailable)
                {
                    _receiver.Start(config);
                }
            }
            // Every config of the device is pushed to the sender, whether or not its fields
            // changed.
            foreach (var config in configsForDevice)
            {
                _sender.UpdateConfig(config);
            }
        }

        private void OnStartReceive(string deviceName, int studio)
        {
            // Events for pairs with no stored config, or with an empty source URL, are ignored.
            if (TryGetConfig(deviceName, studio, out var config))
            {
                if (!string.IsNullOrEmpty(config.NdiSourceUrl))
                {
                    _receiver.Start(config);
                }
            }
        }

        private void OnStopReceive(string deviceName, int studio)
        {
            _receiver.Stop(deviceName, studio);
        }
    }
}
