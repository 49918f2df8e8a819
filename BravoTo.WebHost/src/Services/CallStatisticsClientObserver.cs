/*
 * Tracks which client connections want call statistics for a given device name and account index,
 * holding one pair per connection id.
 */
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.WebHost.Services
{
    public class CallStatisticsClientObserver
    {
        private readonly Dictionary<string, (string deviceName, int accountIndex)> _subscribers = new Dictionary<string, (string deviceName, int accountIndex)>();

        public void Subscribe(string connectionId, string deviceName, int accountIndex)
        {
            // Subscribing again with the same connection id replaces its earlier pair.
            _subscribers[connectionId] = (deviceName, accountIndex);
        }

        public void Unsubscribe(string connectionId)
        {
            _subscribers.Remove(connectionId);
        }

        public IEnumerable<string> GetSubscribers(string deviceName, int accountIndex)
        {
            // ToList returns a snapshot, so callers don't see later subscription changes.
            return _subscribers.Where(s => s.Value.deviceName == deviceName && s.Value.accountIndex == accountIndex).Select(s => s.Key).ToList();
        }
    }
}
