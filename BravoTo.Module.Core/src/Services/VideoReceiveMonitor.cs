/*
 * Tracks which accounts on each device are currently receiving video, using a one-shot 2-second
 * timer per account that each VideoReceived call restarts. The first call for an account adds an
 * entry and raises VideoReceiveStateChanged with true. When the timer runs out without a further
 * call, or CallEnded arrives, the entry is removed and the event is raised with false. That false
 * event can come from a timer callback rather than from the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace BravoTo.Module.Core.Services
{
    public class VideoReceiveMonitor : IDisposable
    {
        /// <summary>
        /// Arguments are device name, account index, and whether the account is now receiving.
        /// </summary>
        public event Action<string, int, bool> VideoReceiveStateChanged;

        /// <summary>
        /// Plain list, while timer callbacks remove entries on thread-pool threads.
        /// Callers and timers share it under _receiversLock.
        /// </summary>
        private readonly IList<VideoReceiver> _receivers = new List<VideoReceiver>();

        private readonly object _receiversLock = new object();

        /// <summary>
        /// Stops and releases every timer but leaves the entries in the list and raises no events.
        /// </summary>
        public void Dispose()
        {
            lock (_receiversLock)
            {
                foreach (var receiver in _receivers)
                {
                    receiver.Timer?.Stop();
                    receiver.Timer?.Close();
                    receiver.Timer?.Dispose();
                }
            }
        }

        public void VideoReceived(string deviceName, int accountIndex)
        {
            if (TryGetReceiver(deviceName, accountIndex, out var receiver))
            {
				// Stop followed by Start restarts the full 2-second countdown, so the account
				// stays active while calls keep arriving within that window.
				receiver.Timer?.Stop();
				receiver.Timer?.Start();
			}
            else
            {
                var aliveTimer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds)
                {
                    AutoReset = false
                };
                // TryRemoveReceiver fails if CallEnded already removed the entry, so false is
                // raised at most once per active period.
                aliveTimer.Elapsed += (sender, e) =>
                {
                    if (TryRemoveReceiver(deviceName, accountIndex))
                    {
                        VideoReceiveStateChanged?.Invoke(deviceName, accountIndex, false);
                    }
                };
                lock (_receiversLock)
                {
                    _receivers.Add(new VideoReceiver
                    {
                        DeviceName = deviceName,
                        AccountIndex = accountIndex,
                        Timer = aliveTimer
                    });
                }
                // The entry is added before the timer starts and the event fires, so a handler
                // calling GetReceivingAccounts already sees the account.
                aliveTimer.Start();
                VideoReceiveStateChanged?.Invoke(deviceName, accountIndex, true);
            }
        }

		public void CallEnded(string deviceName, int accountIndex)
        {
            if (TryRemoveReceiver(deviceName, accountIndex))
            {
                VideoReceiveStateChanged?.Invoke(deviceName, accountIndex, false);
            }
		}

        public IEnumerable<int> GetReceivingAccounts(string deviceName)
        {
            lock (_receiversLock)
            {
                // ToList takes a copy inside the lock, so callers can enumerate it after the lock
                // is released while timers change the list.
                return _receivers.Where(r => r.DeviceName == deviceName).Select(r => r.AccountIndex).ToList();
            }
		}

        private bool TryGetReceiver(string deviceName, int accountIndex, out VideoReceiver receiver)
        {
            lock (_receiversLock)
            {
                receiver = _receivers.FirstOrDefault(r => r.DeviceName == deviceName && r.AccountIndex == accountIndex);
            }
            return receiver != null;
        }

        private bool TryRemoveReceiver(string deviceName, int accountIndex)
        {
            lock (_receiversLock)
            {
                // TryGetReceiver takes the same lock again; Monitor locks are reentrant on the
                // same thread, so this does not block.
                if (TryGetReceiver(deviceName, accountIndex, out var receiver))
                {
                    receiver.Timer?.Stop();
                    // The timer is closed and the entry dropped under the lock, so a later
                    // VideoReceived for the same account creates a fresh timer.
                    receiver.Timer?.Close();
                    _receivers.Remove(receiver);
                    return true;
                }

                return false;
            }
        }

        private class VideoReceiver
        {
            public string DeviceName { get; set; }

            public int AccountIndex { get; set; }

            public Timer Timer { get; set; }
        }
	}
}
