/*
 * Wraps one named NDI output that streams video and audio frames and falls back to a still
 * wallpaper image when live video stops. Each video send stops the wallpaper sender and restarts a
 * one-shot two-second timer. If no further video frame arrives before the timer elapses, its
 * handler restarts the wallpaper. The wallpaper sender is built on the advanced sender's native
 * send instance, so CreateSender creates both together and DisposeSender tears both down together
 * under the same lock that frame sends use.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.NDI;
using Serilog;
using System;
using System.Timers;
using BravoTo.Module.Ndi.Models;
using System.IO;

namespace BravoTo.Module.Core.Ndi
{
    internal class NdiInterface : IDisposable
    {
        private readonly object _senderLock = new object();
        private readonly ILogger _logger;
        private readonly System.Timers.Timer _senderTimer;
        private readonly string _senderName;
        private readonly string _wallpaperFileName;

        private NDIAdvancedSender _sender = null;
        private NDIWallPaperSender _wallPaperSender = null;

        public string SenderName => _senderName;

        public event Action KeyFrameRequired;

        public NdiInterface(ILogger logger, string senderName, string wallpaperFileName = null)
        {
            _senderName = senderName;
            _wallpaperFileName = wallpaperFileName;
            _logger = logger.ForContext("SenderName", _senderName);

            CreateSender();
            _logger.Information("NDI sender created.");

            // AutoReset false makes this a single-shot idle timeout that fires once per gap in
            // video, not every two seconds.
            _senderTimer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds);
            _senderTimer.AutoReset = false;
            _senderTimer.Elapsed += OnSenderTimerElapsed;

            _wallPaperSender.Start();
        }

        public void Dispose()
        {
            // Timer teardown comes first so the idle timeout does not call back into a wallpaper
            // sender that DisposeSender releases below.
            _senderTimer.Elapsed -= OnSenderTimerElapsed;
            _senderTimer.Stop();
            _senderTimer.Close();
            lock (_senderLock)
            {
                DisposeSender();
            }
        }

        public void SendH264(byte[] data, int width, int height, long timeStamp)
        {
            _wallPaperSender?.Stop();

            // The test outside the lock skips locking once the sender has been disposed. The
            // repeated ?. inside the lock covers Dispose nulling the sender between the test and
            // the lock.
            if (_sender != null)
            {
                lock (_senderLock)
                {
                    // Stopping and then starting the timer resets the countdown, so the wallpaper
                    // returns only two seconds after the last video frame.
                    _senderTimer.Stop();
                    _sender?.SendH264Frame(data, width, height, timeStamp);
                    _senderTimer.Start();
                }
            }
        }

        public void SendI420(NdiRawVideoBuffer frame)
        {
            _wallPaperSender?.Stop();

            if (_sender != null)
            {
                lock (_senderLock)
                {
                    _senderTimer.Stop();
                    _sender?.SendI420Frame(frame);
                    _senderTimer.Start();
                }
            }
        }

        public void SendNV12(NdiRawVideoBuffer frame)
        {
            _wallPaperSender?.Stop();

            if (_sender != null)
            {
                lock (_senderLock)
                {
                    _senderTimer.Stop();
                    _sender?.SendNV12Frame(frame);
                    _senderTimer.Start();
                }
            }
        }

        /// <summary>
        /// Audio does not touch the timer or the wallpaper, so audio alone never holds the
        /// wallpaper off. Null PCM buffers are dropped.
        /// </summary>
        public void SendAudioPcm(short[] pcm, int samplingRate, int channelCount, long timeStamp)
        {
            if (_sender != null)
            {
                if (pcm == null) return;
                lock (_senderLock)
                {
                    _sender?.SendAudio16BitPCM(channelCount, samplingRate, pcm, timeStamp);
                }
            }
        }

        public int GetConnectionCount()
        {
            return _sender?.GetConnectionsCount() ?? 0;
        }

        private void CreateSender()
        {
            _sender = new NDIAdvancedSender(_senderName, _logger, false, false);
            // For example, "logo.png" resolves to <current directory>/wwwroot/logo.png. If that
            // file is missing, or no name was given, the default wallpaper file in the same folder
            // is used, and that fallback path is not checked for existence.
            string wallpaperFileName = string.IsNullOrEmpty(_wallpaperFileName) ? "GARVIDEX_Wallpaper.png" : _wallpaperFileName;
            string wallpaperFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", wallpaperFileName);
            if (!File.Exists(wallpaperFilePath))
            {
                wallpaperFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "GARVIDEX_Wallpaper.png");
            }
            // The wallpaper sender reuses the advanced sender's native instance, so it must be
            // created after that sender and released before it.
            _wallPaperSender = new NDIWallPaperSender(_sender.SendInstancePtr, wallpaperFilePath, _logger);
        }

        private void DisposeSender()
        {
            // The wallpaper sender is stopped and disposed before the advanced sender whose
            // instance it uses.
            if (_wallPaperSender != null)
            {
                _wallPaperSender.Stop();
                _wallPaperSender.Dispose();
                _wallPaperSender = null;
            }

            if (_sender != null)
            {
                _sender.Dispose();
                _sender = null;
            }

            _logger.Information("NDI sender disposed.");
        }

        private void OnKeyFrameRequired()
        {
            // Raised asynchronously, so a slow handler does not block the caller.
            Task.Run(() => KeyFrameRequired?.Invoke());
        }

        private void OnSenderTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _wallPaperSender?.Start();
        }
    }
}
