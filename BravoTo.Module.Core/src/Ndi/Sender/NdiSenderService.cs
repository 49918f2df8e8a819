/*
 * Keeps one NDI studio sender for each device name and studio, and routes config changes, account
 * registration, output switching and audio/video frames to it by that key. LineRegistered creates
 * senders on demand, and LineRemoved disposes them once no accounts remain. UpdateConfig can swap
 * a sender between the single-line and multi-line variants in place. Each sender's output-state
 * and channel events are raised again with the device and studio attached. Operations on a pair
 * with no sender do nothing, except that output changes log a warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BravoTo.Module.Core.Models;
using Serilog;

namespace BravoTo.Module.Core.Ndi.Sender
{
    internal class NdiSenderService : INdiSenderService
    {
        private readonly INdiExtensionLicenseProvider _licenseProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Senders sit inside a mutable wrapper, so UpdateConfig can replace a sender without
        /// replacing its dictionary entry.
        /// </summary>
        private readonly ConcurrentDictionary<(string deviceName, int studio), SenderWrapper> _studioInfos;


        /// <summary>
        /// Arguments are the active flag, account index, studio and device name, in that order.
        /// </summary>
        public event Action<bool, int, int, string> OnAirStateChanged;
        /// <summary>
        /// Arguments are the NDI channel, account index, studio and device name, in that order.
        /// </summary>
        public event Action<int, int, int, string> OutputChannelSelectionChanged;
        public event Action<int, string> KeyFrameRequired;


        public NdiSenderService(INdiExtensionLicenseProvider licenseProvider, ILogger logger)
        {
            _licenseProvider = licenseProvider;
            _logger = logger;
            _studioInfos = new ConcurrentDictionary<(string deviceName, int studio), SenderWrapper>();
        }


        public void UpdateConfig(NdiConfig config)
        {
            // A config for a pair with no sender is dropped; a sender gets its first config in
            // LineRegistered.
            if (TryGetSender(config.DeviceName, config.Studio, out var senderInfo))
            {
                // True when the configured mode differs from the type of the running sender.
                var changeOfUseMultiLine = senderInfo.Sender is NdiSingleLineSender && config.UseMultiLineSender ||
                                           senderInfo.Sender is NdiMultiLineSender && !config.UseMultiLineSender;

                var licenseAvailable = _licenseProvider.LicenseAvailable(config.DeviceName, config.Studio);

                // A multi-line sender is also rebuilt when the license is missing; CreateSender
                // then builds a single-line sender even if multi-line is requested.
                if (changeOfUseMultiLine || senderInfo.Sender is NdiMultiLineSender && !licenseAvailable)
                {
                    // Accounts are copied before disposal and added back afterwards, and outputs
                    // are switched off first, so listeners get off-air events for whatever was
                    // live.
                    var accounts = senderInfo.Sender.RegisteredAccounts.ToList();
                    senderInfo.Sender.SetAllOutputsToFalse();
                    senderInfo.Sender.Dispose();
                    senderInfo.Sender = CreateSender(config.DeviceName, config.Studio, config.UseMultiLineSender);
                    // The config is applied before the accounts are added back, and this method
                    // turns no output back on after the switch.
                    senderInfo.Sender.UpdateConfig(config);

                    foreach (var account in accounts)
                    {
                        senderInfo.Sender.AddAccount(account);
                    }
                }
                else
                {
                    senderInfo.Sender.UpdateConfig(config);
                }
            }
        }

        public void ResetConfig(string deviceName, int studio)
        {
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                senderInfo.Sender.ResetConfig();
            }
        }

        public void ResetAllConfigs()
        {
            // Each sender returns to its default settings but keeps its registered accounts.
            foreach (var senderInfo in _studioInfos.Values)
            {
                senderInfo.Sender.ResetConfig();
            }
        }

        public bool IsOutputActive(int accountIndex, int studio, string deviceName)
        {
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                return senderInfo.Sender.IsOutputActive(accountIndex);
            }

            return false;
        }

        public void LineRegistered(int accountIndex, string deviceName, IDictionary<int, NdiConfig> studiosWithConfig)
        {
            // Each studio in the map gets the account; a sender is created only for a studio that
            // has none yet, using that studio's config.
            foreach (var studioWithConfig in studiosWithConfig)
            {
                var studio = studioWithConfig.Key;
                var config = studioWithConfig.Value;

                if (!TryGetSender(deviceName, studio, out var senderInfo))
                {
                    senderInfo = new SenderWrapper
                    {
                        Sender = CreateSender(deviceName, studio, config.UseMultiLineSender)
                    };

                    senderInfo.Sender.UpdateConfig(config);

                    _studioInfos.TryAdd((deviceName, studio), senderInfo);
                }

                senderInfo.Sender.AddAccount(accountIndex);
            }
        }

        public void LineRemoved(int accountIndex, string deviceName)
        {
            // ToList takes a snapshot, so removals inside the loop work against a fixed list.
            var sendersToRemove = _studioInfos.Where(s => s.Key.deviceName == deviceName).ToList();
            foreach (var s in sendersToRemove)
            {
                var sender = s.Value.Sender;
                sender.RemoveAccount(accountIndex);

                // A sender is disposed only when this was its last account; senders that still
                // serve other accounts keep running.
                if (!sender.RegisteredAccounts.Any())
                {
                    var studio = s.Key.studio;
                    if (_studioInfos.TryRemove((deviceName, studio), out var removedSenderInfo))
                    {
                        removedSenderInfo.Sender?.Dispose();
                    }
                }
            }
        }

        public void SendAudio(int accountIndex, int studio, string deviceName, short[] pcmData, int samplingRate, int channelCount, long timeStamp)
        {
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                senderInfo.Sender.SendAudio(accountIndex, pcmData, samplingRate, channelCount, timeStamp);    
            }
        }

        public void SendVideo(int accountIndex, int studio, string deviceName, VideoBuffer video)
        {
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                senderInfo.Sender.SendVideo(accountIndex, video);
            }
        }

        public void SetOutputState(int accountIndex, int studio, string deviceName, bool set, string callerInfo = "")
        {
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                senderInfo.Sender.SetOutputState(accountIndex, set, callerInfo);
            }
            else
            {
                _logger
                    .ForContext("DeviceName", deviceName)
                    .ForContext("Studio", studio)
                    .Warning("Set NDI output state on account {AccountIndex} to {Set}: NDI sender not found!", accountIndex, set);
            }
        }

        public bool GetOutputChannels(int studio, string deviceName, out int[] ndiChannels)
        {
            // When no sender exists, the result is an eight-slot array of zeros. A sender may
            // replace the array, as the single-line sender does with a one-element array.
            ndiChannels = new int[8];
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                return senderInfo.Sender.GetOutputChannels(ref ndiChannels);
            }

            return false;
        }

        public void SetOutputChannel(int accountIndex, int studio, string deviceName, int ndiChannel)
        {
            if (TryGetSender(deviceName, studio, out var senderInfo))
            {
                senderInfo.Sender.SetOutputChannel(accountIndex, ndiChannel);
            }
            else
            {
                _logger
                    .ForContext("DeviceName", deviceName)
                    .ForContext("Studio", studio)
                    .Warning("Set NDI output channel on account {AccountIndex} to {ndiChannel}: NDI sender not found!", accountIndex, ndiChannel);
            }
        }


        /// <summary>
        /// Scans every entry for a matching key and yields null when none matches, which callers
        /// treat as having no sender.
        /// </summary>
        private bool TryGetSender(string deviceName, int studio, out SenderWrapper sender)
        {
            sender = _studioInfos
                .Where(s => s.Key.deviceName == deviceName && s.Key.studio == studio)
                .Select(s => s.Value)
                .FirstOrDefault();

            return sender != null;
        }

        private INdiStudioSender CreateSender(string deviceName, int studio, bool multiLineSender)
        {
            // Example: device "Cam" and studio 2 give "Cam (Studio 2)", and the sender appends its
            // own suffix to that.
            var senderBaseName = $"{deviceName} (Studio {studio})";
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("Studio", studio);

            var licenseAvailable = _licenseProvider.LicenseAvailable(deviceName, studio);
            INdiStudioSender sender;
            // Multi-line needs both the request and a license for this pair; in every other case a
            // single-line sender is built.
            if (!multiLineSender || !licenseAvailable)
            {
                sender = new NdiSingleLineSender(senderBaseName, logger);
            }
            else
            {
                sender = new NdiMultiLineSender(senderBaseName, logger);
            }

            // The closures capture the device and studio, so the sender's events, which carry only
            // the account, can be raised again with full context.
            sender.OutputStateChanged += (accountIndex, active) =>
            {
                OnOutputStateChanged(accountIndex, studio, deviceName, active);
            };

            sender.OutputChannelSelectionChanged += (accountIndex, ndiChannelIndex) =>
            {
                OnOutputChannelSelectionChanged(accountIndex, studio, deviceName, ndiChannelIndex);
            };

            return sender;
        }

        private void OnOutputStateChanged(int accountIndex, int studio, string deviceName, bool active)
        {
            OnAirStateChanged?.Invoke(active, accountIndex, studio, deviceName);
        }

        private void OnOutputChannelSelectionChanged(int accountIndex, int studio, string deviceName, int ndiChannel)
        {
            OutputChannelSelectionChanged?.Invoke(ndiChannel, accountIndex, studio, deviceName);
        }


        private class SenderWrapper
        {
            public INdiStudioSender Sender { get; set; }
        }
    }
}
