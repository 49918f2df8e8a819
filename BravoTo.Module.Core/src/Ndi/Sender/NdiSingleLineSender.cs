/*
 * Sends one studio's audio and video over a single NDI output, fed by at most one registered
 * account at a time. The live account is held in _accountIndex, where 0 means none.
 * SetOutputState, RemoveAccount and SetAllOutputsToFalse change it and raise state and channel
 * events. Config changes rebuild the NDI interface along with a text file that holds the live
 * caller's info. Frames from any other account are dropped.
 */
using System;
using System.Collections.Generic;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Ndi.Models;
using Serilog;

namespace BravoTo.Module.Core.Ndi.Sender
{
    internal class NdiSingleLineSender : INdiStudioSender
    {
        private readonly string _defaultSenderName;
        private readonly ILogger _logger;
        private readonly List<int> _accounts;
        private readonly NdiTextFileHandler _textFileHandler;

        /// <summary>
        /// The account currently on air; 0 means no account is live, so account indexes are
        /// expected to be 1 or higher.
        /// </summary>
        private int _accountIndex;
        private NdiInterface _ndiInterface;

        public IEnumerable<int> RegisteredAccounts => _accounts;


        public event Action<int, bool> OutputStateChanged;
        public event Action<int, int> OutputChannelSelectionChanged;


        private string _senderName = "";
        private string _logoFilePath = "";
        private string _textFilesBasePath = "";


        public NdiSingleLineSender(string defaultSenderName, ILogger logger)
        {
            _defaultSenderName = defaultSenderName;
            _logger = logger;
            _textFileHandler = new NdiTextFileHandler(_logger);
            _accounts = new List<int>();
        }


        public void Dispose()
        {
            _ndiInterface?.Dispose();
            _textFileHandler.Delete();
        }

        public void UpdateConfig(NdiConfig config)
        {
            _senderName = config.SenderName;
            _logoFilePath = config.LogoFilePath;
            _textFilesBasePath = config.SenderTextFilesBasePath;
            // Every config update rebuilds the interface, even when no value has changed.
            RecreateNdiInterface();
        }

        public void ResetConfig()
        {
            _senderName = "";
            _logoFilePath = "";
            _textFilesBasePath = "";
            // With the sender name empty, GetSenderName falls back to the default name.
            RecreateNdiInterface();
        }

        public void AddAccount(int accountIndex)
        {
            if (!_accounts.Contains(accountIndex))
            {
                _accounts.Add(accountIndex);
            }
        }

        public void RemoveAccount(int accountIndex)
        {
            _accounts.Remove(accountIndex);

            // Removing the live account takes the output off air and clears the caller text.
            if (_accountIndex == accountIndex)
            {
                _accountIndex = 0;
                _textFileHandler.SetFileContent("");
                OutputStateChanged?.Invoke(accountIndex, false);
            }
        }

        public void SetOutputState(int accountIndex, bool set, string callerInfo = "")
        {
            if (!_accounts.Contains(accountIndex))
            {
                return;
            }

            // If the last interface creation failed, output switching is refused entirely.
            if (_ndiInterface == null)
            {
                return;
            }

            if (set)
            {
                // Disposes and recreates the NDI interface and its text file, so the caller info
                // written below lands in a fresh, empty file.
                RecreateNdiInterface();

                var previousAccountIndex = _accountIndex;
                // The previous holder is announced as off, on channel 0, before the new one goes
                // on; when nothing was live, this fires for account 0. Selecting the live account
                // again skips this step and announces it as on again.
                if (previousAccountIndex != accountIndex)
                {
                    _accountIndex = 0;
                    OutputChannelSelectionChanged?.Invoke(previousAccountIndex, 0);
                    OutputStateChanged?.Invoke(previousAccountIndex, false);
                }

                _accountIndex = accountIndex;
                _textFileHandler.SetFileContent(callerInfo ?? "");
                // Channel 1 is the only channel this sender has.
                OutputChannelSelectionChanged?.Invoke(accountIndex, 1);
                OutputStateChanged?.Invoke(accountIndex, true);
            }
            else
            {
                // Switching off an account that is not live changes nothing.
                if (_accountIndex == accountIndex)
                {
                    _accountIndex = 0;
                    _textFileHandler.SetFileContent("");
                    OutputStateChanged?.Invoke(accountIndex, false);
                }
            }
        }

        public void SetAllOutputsToFalse()
        {
            // Nothing is raised when no account is live.
            if (_accountIndex > 0)
            {
                var accountIndex = _accountIndex;
                _accountIndex = 0;
                _textFileHandler.SetFileContent("");
                OutputStateChanged?.Invoke(accountIndex, false);
            }
        }

        public bool IsOutputActive(int accountIndex)
        {
            return _accountIndex == accountIndex;
        }

        public void SendAudio(int accountIndex, short[] pcmData, int samplingRate, int channelCount, long timeStamp)
        {
            // Frames pass only from the live account; the second check blocks every frame when
            // none is live, including frames sent for account 0.
            if (_accountIndex != accountIndex || _accountIndex < 1)
            {
                return;
            }

            _ndiInterface?.SendAudioPcm(pcmData, samplingRate, channelCount, timeStamp);
        }

        public void SendVideo(int accountIndex, VideoBuffer video)
        {
            if (_accountIndex != accountIndex || _accountIndex < 1)
            {
                return;
            }

            var ndiVideoBuffer = new NdiRawVideoBuffer
            {
                Width = video.Width,
                Height = video.Height,
                Data = video.Data,
                Stride = video.Stride,
            };

            // Formats other than I420 and NV12 are dropped without logging.
            if (video.Format == VideoFormat.I420)
            {
                _ndiInterface?.SendI420(ndiVideoBuffer);
            }
            else if (video.Format == VideoFormat.NV12)
            {
                _ndiInterface?.SendNV12(ndiVideoBuffer);
            }
        }

        private void RecreateNdiInterface()
        {
            _ndiInterface?.Dispose();
            _ndiInterface = null;
            _textFileHandler.Delete();

            var name = GetSenderName();
            // Failures are logged and leave _ndiInterface null, and no text
            // file is created.
            try
            {
                _logger.Debug("Try to create (Single) NDI sender " + name + ".");
                _ndiInterface = new NdiInterface(_logger, name, _logoFilePath);

                _textFileHandler.Create(_textFilesBasePath, name);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Create (Single) NDI sender " + name + ".");
            }
        }

        private string GetSenderName()
        {
            // Example: with no configured name and the default "Cam (Studio 2)", the result is
            // "Cam (Studio 2) - OUT 01".
            var baseName = string.IsNullOrEmpty(_senderName) ? _defaultSenderName : _senderName;

            const int SINGLE_LINE_CHANNEL = 1;
            var channelString = SINGLE_LINE_CHANNEL.ToString("D2");

            return $"{baseName} - OUT {channelString}";
        }

        bool INdiStudioSender.GetOutputChannels(ref int[] ndiChannels)
        {
            // The caller's array is replaced by a one-element array holding channel 1.
            ndiChannels = new int[1];
            for (var i = 0; i < ndiChannels.Length; i++)
            {
                ndiChannels[i] = 1;
            }

            return true;
        }

        void INdiStudioSender.SetOutputChannel(int accountIndex, int ndiChannel)
        {
            // Do nothing.
        }
    }
}
