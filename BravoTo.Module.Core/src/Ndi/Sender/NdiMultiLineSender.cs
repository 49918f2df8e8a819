/*
 * Maps accounts onto a fixed pool of eight numbered NDI outputs, indices 1 to 8, each with its own
 * NdiInterface, active flag and text file. _channelAssignment binds an account to one output
 * index. SetOutputChannel keeps each output bound to at most one account, and SetOutputState turns
 * an output on or off, claiming the first free index when an account being switched on has none.
 * Audio and video are forwarded only while the account's output is active. Changing the name, logo
 * or text folder rebuilds every interface and text file, and two events report activation and
 * binding changes to listeners.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Ndi.Models;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BravoTo.Module.Core.Ndi.Sender
{
    internal class NdiMultiLineSender : INdiStudioSender
    {
        /// <summary>
        /// This is one pool slot. Ndi is null when creating the interface failed, so callers reach
        /// it through ?.
        /// </summary>
        private class NdiSender
        {
            public NdiInterface Ndi { get; set; }
            public bool IsActive { get; set; }

            public NdiTextFileHandler TextFileHanler { get; set; }
        }

        private readonly string _defaultSenderName;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<int, NdiSender> _senders;  // key is the NDI sender index which is used as NDI stream name
        private readonly ConcurrentDictionary<int, int> _channelAssignment;  // key is the account index, value is the NDI sender index

        /// <summary>
        /// This is the pool size and also the length of the array that GetOutputChannels fills.
        /// </summary>
        protected readonly int _maxNdiSender = 8;

        /// <summary>
        /// These stay empty until UpdateConfig, and while _senderName is empty GetSenderName falls
        /// back to the default name.
        /// </summary>
        private string _senderName = "";
        private string _logoFilePath = "";
        private string _textFilesBasePath = "";
        /// <summary>
        /// Yields the keys of _senders, which are output indices rather than account indices.
        /// </summary>
        public IEnumerable<int> RegisteredAccounts => _senders.Keys;

        public event Action<int, bool> OutputStateChanged;
        public event Action<int, int> OutputChannelSelectionChanged;

        public NdiMultiLineSender(string defaultSenderName, ILogger logger)
        {
            _defaultSenderName = defaultSenderName;
            _logger = logger;
            _senders = new ConcurrentDictionary<int, NdiSender>();
            _channelAssignment = new ConcurrentDictionary<int, int>();

            // Indices start at 1, so 0 can stand for "no output assigned".
            for (int index = 0; index < _maxNdiSender; index++)
            {
                AddSender(index + 1);
            }
        }

        public void Dispose()
        {
            foreach (var sender in _senders.Values)
            {
                sender?.Ndi?.Dispose();
                sender?.TextFileHanler.Delete();
            }
            _senders.Clear();
        }

        public void UpdateConfig(NdiConfig config)
        {
            _senderName = config.SenderName;
            _logoFilePath = config.LogoFilePath;
            _textFilesBasePath = config.SenderTextFilesBasePath;

            // The name and logo are passed to each NdiInterface only at construction, so a config
            // change needs new interfaces.
            RecreateAllNdiInterfaces();
        }

        public void ResetConfig()
        {
            _senderName = "";
            _logoFilePath = "";
            _textFilesBasePath = "";

            RecreateAllNdiInterfaces();
        }

        public void AddSender(int senderIndex)
        {
            if (_senders.ContainsKey(senderIndex))
            {
                return;
            }
            var sender = new NdiSender
            {
                Ndi = CreateNdiInterface(senderIndex),
                IsActive = false
            };
            // The text file is named after the output and uses the text folder in effect now,
            // which is still empty at construction.
            sender.TextFileHanler = new NdiTextFileHandler(_logger);
            sender.TextFileHanler.Create(_textFilesBasePath, GetSenderName(senderIndex));
            _senders.TryAdd(senderIndex, sender);
        }
        /// <summary>
        /// Deactivation is reported before the interface and text file are released.
        /// </summary>
        public void RemoveSender(int senderIndex)
        {
            if (_senders.TryGetValue(senderIndex, out var sender))
            {
                if (sender.IsActive)
                {
                    OutputStateChanged?.Invoke(senderIndex, false);
                }
                sender.Ndi?.Dispose();
                sender.TextFileHanler.Delete();
                _senders.TryRemove(senderIndex, out _);
                _channelAssignment.TryRemove(senderIndex, out _);
            }
        }

        public void AddAccount(int accountIndex)
        {
        }

        /// <summary>
        /// Deactivating first switches the output off and raises OutputStateChanged before the
        /// binding is dropped.
        /// </summary>
        public void RemoveAccount(int accountIndex)
        {
            if (IsOutputActive(accountIndex))
            {
                SetOutputState(accountIndex, false);
            }
            _channelAssignment.TryRemove(accountIndex, out _);
        }

        public void SetOutputState(int accountIndex, bool set, string callerInfo = "")
        {
            try { _logger.Debug("SetOutputState {AccountIndex}, {Set}. {callerInfo}", accountIndex, set, callerInfo); } catch (Exception) { }
            try
            {
                // Get the NDI sender name for the given account
                if (!_channelAssignment.TryGetValue(accountIndex, out var senderIndex))
                {
                    // An account without a binding falls back to index 0, which matches no slot
                    // built by the constructor, so it takes the unassigned branch below.
                    senderIndex = 0;    // choose default
                }
                if (!_senders.TryGetValue(senderIndex, out var sender))
                {
                    // Account not assigned, for an output using an exclusive NDI sender find a free sender
                    if (set)
                    {
                        int[] channels = null;
                        // Slots holding 0 have no bound account, and the first such slot wins. For
                        // example, with outputs 1 and 2 bound, channels is [a, b, 0, ...] and
                        // output 3 is chosen.
                        if (!GetOutputChannels(ref channels)) return;

                        // Find fist free NDI sender
                        senderIndex = -1;
                        for (int i = 0; i < _maxNdiSender; i++)
                        {
                            if (channels[i] == 0)
                            {
                                senderIndex = i + 1;
                                break;
                            }
                        }
                        // When every output is taken, the activation request is dropped silently.
                        if (senderIndex <= 0) return;

                        if (!_senders.TryGetValue(senderIndex, out sender))
                        {
                            _logger.Debug("Failed: SetOutputState {AccountIndex}, {Set}, {callerInfo}: NDI sender {senderIndex} not available!", accountIndex, set, callerInfo, senderIndex);
                            return;
                        }
                        // Binding happens while the account is still inactive, so SetOutputChannel
                        // only binds it and evicts any other holder of this output without
                        // re-entering activation.
                        SetOutputChannel(accountIndex, senderIndex);
                    }
                    else
                    {
                        // Switching off an unbound account only clears any binding and reports the
                        // state.
                        SetOutputChannel(accountIndex, 0);

                        // For outputs which does not have a assigned ndi sender no NDI action required
                        OutputStateChanged?.Invoke(accountIndex, set);
                        return;
                    }
                }
                if (sender == null)
                {
                    _logger.Debug("Failed: SetOutputState {AccountIndex}, {Set}: NDI sender {senderIndex} not available!", accountIndex, set, senderIndex);
                    return;
                }
                // Repeating the current state does nothing and raises no event.
                if (sender.IsActive != set)
                {
                    sender.IsActive = set;
                    if (set)
                    {
                        sender.Ndi?.Dispose();  // if the NDI sender is running since sender IsActive flag unexpectedly set to false and reset, a new Ndi sender will be created to get new key frames for new joined participants.
                        sender.Ndi = null;
                        sender.Ndi = CreateNdiInterface(senderIndex);
                    }
                    else
                    {
                        // IsActive is already false here, so SetOutputChannel sees the account as
                        // inactive and only removes the binding instead of calling back into this
                        // method.
                        SetOutputChannel(accountIndex, 0);
                    }
                    // The text file carries the caller info while the output is on and is emptied
                    // when it goes off.
                    sender.TextFileHanler.SetFileContent(set ? callerInfo : "");
                    OutputStateChanged?.Invoke(accountIndex, set);
                }
            }
            catch (Exception ex)
            {
                // All failures, including those thrown by event handlers, are logged at Debug
                // level and swallowed.
                _logger.Debug("Failed: SetOutputState {AccountIndex}, {Set}. {callerInfo} {Message}", accountIndex, set, callerInfo, ex.Message);
            }
        }

        /// <summary>
        /// Returns the text file content of the account's bound output, or an empty string when no
        /// pool slot matches.
        /// </summary>
        public string GetCurrentNdiCallerInfo(int accountIndex)
        {
            if (!_channelAssignment.TryGetValue(accountIndex, out var senderIndex))
            {
                senderIndex = 0;    // choose default
            }
            if (!_senders.TryGetValue(senderIndex, out var sender))
            {
                return "";
            }
            return sender.TextFileHanler.GetFileContent();
        }

        /// <summary>
        /// Accounts without a binding are not touched. Enumerating a ConcurrentDictionary tolerates
        /// the removals that SetOutputState makes during the loop.
        /// </summary>
        public void SetAllOutputsToFalse()
        {
            // Keys are the accounts currently assigned to an output.
            foreach (var accountIndex in _channelAssignment.Keys)
            {
                SetOutputState(accountIndex, false);
            }
        }

        public bool IsOutputActive(int accountIndex)
        {
            if (!_channelAssignment.TryGetValue(accountIndex, out var senderIndex))
            {
                senderIndex = 0;    // choose default
            }
            if (!_senders.TryGetValue(senderIndex, out var sender))
            {
                return false;
            }
            return sender.IsActive;
        }

        public void SendAudio(int accountIndex, short[] pcmData, int samplingRate, int channelCount, long timeStamp)
        {
            if (!_channelAssignment.TryGetValue(accountIndex, out var senderIndex))
            {
                senderIndex = 0;    // choose default
            }
            // Samples are dropped for an account that is unbound or inactive.
            if (!_senders.TryGetValue(senderIndex, out var sender) || !sender.IsActive)
            {
                return;
            }
            sender.Ndi?.SendAudioPcm(pcmData, samplingRate, channelCount, timeStamp);
        }

        public void SendVideo(int accountIndex, VideoBuffer video)
        {
            if (!_channelAssignment.TryGetValue(accountIndex, out var senderIndex))
            {
                senderIndex = 0;    // choose default
            }
            if (!_senders.TryGetValue(senderIndex, out var sender) || !sender.IsActive)
            {
                return;
            }
            // The buffer's dimensions, data and stride are wrapped, and the pixel format decides
            // which send method is used.
            var frame = new NdiRawVideoBuffer()
            {
                Width = video.Width,
                Height = video.Height,
                Data = video.Data,
                Stride = video.Stride,
            };
            // Formats other than I420 and NV12 are dropped.
            if (video.Format == VideoFormat.I420)
            {
                sender.Ndi?.SendI420(frame);
            }
            else if (video.Format == VideoFormat.NV12)
            {
                sender.Ndi?.SendNV12(frame);
            }
        }

        private void RecreateAllNdiInterfaces()
        {
            foreach (var pair in _senders)
            {
                var senderIndex = pair.Key;
                var sender = pair.Value;
                sender.Ndi?.Dispose();
                sender.Ndi = null;
                // Each new interface starts by showing its wallpaper until video arrives.
                sender.Ndi = CreateNdiInterface(senderIndex);

                // The old text file is deleted and a new one created, because the name or folder
                // may have changed.
                sender.TextFileHanler.Delete();
                sender.TextFileHanler.Create(_textFilesBasePath, GetSenderName(senderIndex));
            }
        }

        /// <summary>
        /// Returns null when the NDI sender cannot be created. The failure is logged as a warning,
        /// and callers handle the null through ?.
        /// </summary>
        private NdiInterface CreateNdiInterface(int senderIndex)
        {
            var senderName = GetSenderName(senderIndex);
            try
            {
                _logger.Debug($"Try to create (Multi) NDI sender {senderName} {senderIndex}.");
                return new NdiInterface(_logger, senderName, _logoFilePath);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Create (Multi) NDI sender " + senderName + ".");
            }
            return null;
        }

        private string GetSenderName(int senderIndex)
        {
            // For example, with _senderName "Cam", output 3 is named "Cam - OUT 03". With no
            // configured name the default name is used, and index 0 always uses the default.
            var senderNameBase = (senderIndex > 0)
                ? (string.IsNullOrEmpty(_senderName) ? _defaultSenderName : _senderName)
                : _defaultSenderName;
            var senderNumber = senderIndex.ToString("D2");
            return senderNameBase + " - OUT " + senderNumber;
        }

        /// <summary>
        /// Fills slot senderIndex - 1 with the account bound to that output. In a new array,
        /// unbound slots stay 0, and bindings outside 1 to 8 are ignored. A passed-in array is not
        /// cleared first, and the method always returns true.
        /// </summary>
        public bool GetOutputChannels(ref int[] ndiChannels)
        {
            if (ndiChannels == null)
            {
                ndiChannels = new int[_maxNdiSender];
            }
            foreach (var pair in _channelAssignment)
            {
                if (pair.Value > 0 && pair.Value <= _maxNdiSender)
                {
                    ndiChannels[pair.Value - 1] = pair.Key;
                }
            }
            return true;
        }

        /// <summary>
        /// Binds an account to an output (senderIndex 1 to 8) or unbinds it (senderIndex 0),
        /// evicting any other account bound to the same output. For example, moving account A from
        /// active output 2 to output 5 works like this: A is switched off, which unbinds it and
        /// reports 0. A is then added on 5, and any other holder of 5 is switched off, unbound and
        /// told 0. Finally A is reported on 5 and switched on again with its saved caller info,
        /// which recreates output 5's interface.
        /// </summary>
        public void SetOutputChannel(int accountIndex, int senderIndex)
        {
            bool rebind = false;
            bool wasOutputActive = false;
            string callerInfo = null;
            try { _logger.Debug("SetOutputChannel {AccountIndex}, {SenderIndex}.", accountIndex, senderIndex); } catch (Exception) { }
            try
            {
                // If account is active the channel has to be switched on and off (without notifications)
                if (IsOutputActive(accountIndex))
                {
                    // The caller info must be read before deactivation empties the text file.
                    wasOutputActive = true;
                    callerInfo = GetCurrentNdiCallerInfo(accountIndex);
                    SetOutputState(accountIndex, false);
                }

                // Remove assignment
                if (senderIndex == 0)
                {
                    // rebind is true only if the account had a binding, so unbinding an unbound
                    // account raises no event.
                    rebind = _channelAssignment.TryRemove(accountIndex, out _);
                }

                // Re-assign ndi sender
                else
                {
                    // Set or change account channel assignment
                    if (_channelAssignment.TryGetValue(accountIndex, out int currSenderIndex))
                    {
                        // Rebinding to the current output leaves the map unchanged and raises no
                        // event.
                        rebind = currSenderIndex != senderIndex;
                        if (rebind)
                        {
                            _channelAssignment[accountIndex] = senderIndex;
                        }
                    }
                    else
                    {
                        rebind = _channelAssignment.TryAdd(accountIndex, senderIndex);
                    }

                    // Remove all accounts which also were assigned this ndi sender before
                    var accounts2Remove = new List<int>();
                    // Other accounts bound to the target output are gathered in a list first. Each
                    // is then switched off, unbound and told it now has output 0.
                    foreach (var pair in _channelAssignment)
                    {
                        if (pair.Key != accountIndex && pair.Value == senderIndex)
                        {
                            accounts2Remove.Add(pair.Key);
                        }
                    }
                    foreach (var accountIndex2Remove in accounts2Remove)
                    {
                        if (IsOutputActive(accountIndex2Remove))
                        {
                            SetOutputState(accountIndex2Remove, false);
                        }
                        if (_channelAssignment.TryRemove(accountIndex2Remove, out _))
                        {
                            rebind = true;
                        }
                        OutputChannelSelectionChanged?.Invoke(accountIndex2Remove, 0);
                    }
                }

                // Inform account about completed unbind or unbinding
                if (rebind)
                {
                    OutputChannelSelectionChanged?.Invoke(accountIndex, senderIndex);

                    // If account is active the channel has to be switched on and off (without notifications)
                    if (wasOutputActive)
                    {
                        // When unbinding an active account, the nested deactivation has already
                        // removed the binding. rebind therefore stays false, and the account is
                        // left off.
                        SetOutputState(accountIndex, true, callerInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Log Failed: SetOutputChannel {AccountIndex}, {SenderIndex}. {Message}", accountIndex, senderIndex, ex.Message);
            }

            try
            {
                // Logs a Debug snapshot of which account holds each of the eight outputs, whether
                // or not the change above succeeded.
                int[] channels = null;
                GetOutputChannels(ref channels);
                if (channels != null && channels.Length >= _maxNdiSender)
                {
                    _logger.Debug("OutputChannel State {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", channels[0], channels[1], channels[2], channels[3], channels[4], channels[5], channels[6], channels[7]);
                }
            }
            catch (Exception) { }
        }

    }
}
