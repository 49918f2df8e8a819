/*
 * Counts the active calls for each device name and studio, so the first call on a pair raises
 * StartReceive and the removal of the last one raises StopReceive. Calls come in through
 * NotifyCallCreated and NotifyCallEnded, and a removed PBX client drops its account from every
 * studio it lists. One lock guards the shared map, and events are raised only after that lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoTo.Module.Core.Pbx;

namespace BravoTo.Module.Core.Ndi.Receiver
{
    internal class NdiReceiverStateManager : IDisposable, INdiReceiverStateManager
    {
        private readonly object _accountsLock = new object();

        private readonly IPbxClientsHandler _pbxClientsHandler;

        /// <summary>
        /// Maps each device/studio pair to the account indexes with a call there; an entry is
        /// removed as soon as its list becomes empty.
        /// </summary>
        private readonly IDictionary<(string deviceName, int studio), List<int>> _accounts;


        public event Action<string, int> StartReceive;
        public event Action<string, int> StopReceive;


        public NdiReceiverStateManager(IPbxClientsHandler pbxClientsHandler)
        {
            _accounts = new Dictionary<(string deviceName, int studio), List<int>>();

            _pbxClientsHandler = pbxClientsHandler;
            _pbxClientsHandler.ClientRemoved += OnPbxClientRemoved;
        }


        public void Dispose()
        {
            _pbxClientsHandler.ClientRemoved -= OnPbxClientRemoved;
        }


        public void NotifyCallCreated(int accountIndex, string deviceName, int studio)
        {
            // Calls on accounts with no known PBX client are ignored and never start reception.
            if (!_pbxClientsHandler.TryGetClientByAccountIndex(deviceName, accountIndex, out _))
            {
                return;
            }

            var startReceive = false;
            lock (_accountsLock)
            {
                if (_accounts.TryGetValue((deviceName, studio), out var accounts))
                {
                    // A repeated notification for the same account is not counted twice, so one
                    // NotifyCallEnded removes it.
                    if (!accounts.Contains(accountIndex))
                    {
                        accounts.Add(accountIndex);
                    }
                }
                else
                {
                    _accounts.Add((deviceName, studio), new List<int> { accountIndex });
                    // Only a newly created entry triggers StartReceive; joining an existing entry
                    // does not.
                    startReceive = true;
                }
            }

            if (startReceive)
            {
                StartReceive?.Invoke(deviceName, studio);
            }
        }

        public void NotifyCallEnded(int accountIndex, string deviceName, int studio)
        {
            var stopReceive = false;
            lock (_accountsLock)
            {
                if (_accounts.TryGetValue((deviceName, studio), out var accounts))
                {
                    accounts.Remove(accountIndex);

                    // Removing an unknown account leaves the list unchanged, so StopReceive fires
                    // only when the actual last account leaves.
                    if (!accounts.Any())
                    {
                        if (_accounts.Remove((deviceName, studio)))
                        {
                            stopReceive = true;
                        }
                    }
                }
            }

            if (stopReceive)
            {
                StopReceive?.Invoke(deviceName, studio);
            }
        }


        private void OnPbxClientRemoved(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName)
        {
            var stopped = new List<int>();
            lock (_accountsLock)
            {
                foreach (var studio in studios)
                {
                    // On a miss the out variable is null, and the next check relies on that to
                    // skip studios with no entry.
                    if (_accounts.TryGetValue((deviceName, studio), out var accounts))
                    {
                        accounts.Remove(accountIndex);
                    }

                    if (accounts != null && !accounts.Any())
                    {
                        if (_accounts.Remove((deviceName, studio)))
                        {
                            stopped.Add(studio);
                        }
                    }
                }
            }

            // Events are raised outside the lock, so handlers do not run while other threads are
            // blocked waiting on it.
            foreach (var studio in stopped)
            {
                StopReceive?.Invoke(deviceName, studio);
            }
        }
    }
}
