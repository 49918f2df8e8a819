/*
 * Tracks which client connection holds the video receive stream for each device and account pair,
 * with one holder per pair. Entries live in a concurrent dictionary keyed by device name joined
 * with account index. Reserving and releasing run under one lock, so the lookup and the add or
 * remove happen together. ReserveLine claims a pair, TryFreeLine and ForceFreeLine release one,
 * and FreeLine releases everything a client holds. ConnectionAdded and ConnectionRemoved fire
 * after the lock is released, and the query methods let callers check whether a client may stream
 * on a pair.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Timers;

namespace BravoTo.WebHost.Services.VideoStreaming
{
	public class HybridVideoRxStreamManager : IDisposable
	{
		/// <summary>
		/// Keyed by GetCallIdentifier; the value records which connection holds that pair.
		/// </summary>
		private readonly ConcurrentDictionary<string, StreamingConnection> _restrictedConnections;

		/// <summary>
		/// Guards the check-then-add in ReserveLine and the check-then-remove in the free methods;
		/// the concurrent dictionary makes each single call atomic, but not these pairs of calls.
		/// </summary>
		private readonly object _restrictedConnectionsLock = new object();

		private readonly ILogger _logger;

		/// <summary>
		/// receives connectionId, deviceName and accountIndex
		/// </summary>
		public event Action<string, string, int> ConnectionAdded;
		/// <summary>
		/// receives deviceName and accountIndex
		/// </summary>
		public event Action<string, int> ConnectionRemoved;

		public HybridVideoRxStreamManager(ILogger logger)
		{
			_restrictedConnections = new ConcurrentDictionary<string, StreamingConnection>();
			_logger = logger;
		}

		/// <summary>
		/// Disposes each entry's timer and empties the map without raising ConnectionRemoved for
		/// any entry.
		/// </summary>
		public void Dispose()
		{
			foreach (var restrictedConnection in _restrictedConnections.Values)
			{
				restrictedConnection.Dispose();
			}

			_restrictedConnections.Clear();
		}

		public bool ReserveLine(string connectionId, string deviceName, int accountIndex)
		{
			var hasReservedStream = false;

			lock (_restrictedConnectionsLock)
			{
				// A pair already held, by this or another connection, leaves hasReservedStream
				// false and the call returns false.
				var existing = GetConnection(deviceName, accountIndex);

				if (existing == null)
				{
					var callIdentifier = GetCallIdentifier(deviceName, accountIndex);
					var c = new StreamingConnection(connectionId, deviceName, accountIndex);

					if (_restrictedConnections.TryAdd(callIdentifier, c))
					{
						hasReservedStream = true;

						_logger.ForContext("ConnectionId", connectionId).Debug("Video receive stream on account {AccountIndex} of device {DeviceName} reserved by client.", accountIndex, deviceName);
					}
				}
			}

			// The event is raised after the lock is released, so a handler that calls back into
			// this class does not run while the lock is held.
			if (hasReservedStream)
			{
				ConnectionAdded?.Invoke(connectionId, deviceName, accountIndex);
			}

			return hasReservedStream;
		}

		public void TryFreeLine(string connectionId, string deviceName, int accountIndex)
		{
			var dName = "";
			var aIndex = 0;

			lock (_restrictedConnectionsLock)
			{
				var callIdentifier = GetCallIdentifier(deviceName, accountIndex);

				// Only the holder may release: if another connection owns the pair, nothing is
				// removed and no event fires.
				if (_restrictedConnections.TryGetValue(callIdentifier, out var sc) && sc.ConnectionId == connectionId)
				{
					if (_restrictedConnections.TryRemove(callIdentifier, out sc))
					{
						dName = sc.DeviceName;
						aIndex = sc.AccountIndex;

						_logger.ForContext("ConnectionId", connectionId).Debug("Video receive stream on account {AccountIndex} of device {DeviceName} opened by client.", accountIndex, deviceName);
					}
				}
			}

			// dName and aIndex keep their defaults unless an entry was removed, so the event fires
			// only for a removal with a non-empty device name and a positive account index.
			if (!string.IsNullOrEmpty(dName) && aIndex > 0)
			{
				ConnectionRemoved?.Invoke(dName, aIndex);
			}
		}
		/// <summary>
		/// Releases the pair whatever connection holds it, with the same event rule as TryFreeLine.
		/// </summary>
		public void ForceFreeLine(string deviceName, int accountIndex)
		{
			var dName = "";
			var aIndex = 0;

			lock (_restrictedConnectionsLock)
			{
				var callIdentifier = GetCallIdentifier(deviceName, accountIndex);

				if (_restrictedConnections.TryRemove(callIdentifier, out var sc))
				{
					dName = sc.DeviceName;
					aIndex = sc.AccountIndex;

					_logger.Debug("Video receive stream on account {AccountIndex} of device {DeviceName} opened.", accountIndex, deviceName);
				}
			}

			if (!string.IsNullOrEmpty(dName) && aIndex > 0)
			{
				ConnectionRemoved?.Invoke(dName, aIndex);
			}
		}

		/// <summary>
		/// Every entry held by the connection is freed.
		/// </summary>
		public void FreeLine(string connectionId)
		{
			var dName = "";
			var aIndex = 0;
			StreamingConnection[] held;

			lock (_restrictedConnectionsLock)
			{
				// Takes a snapshot under the lock, then releases each entry through TryFreeLine,
				// which re-checks ownership, so a pair that changed hands after the snapshot is
				// left alone.
				held = _restrictedConnections
					.Where(c => (c.Value.ConnectionId == connectionId))
					.Select(c => (c.Value))
					.ToArray();
			}

			foreach (var connection in held)
			{
				dName = connection.DeviceName;
				aIndex = connection.AccountIndex;

				if (!string.IsNullOrEmpty(dName) && aIndex > 0)
				{
					TryFreeLine(connectionId, dName, aIndex);
				}
			}
		}

		/// <summary>
		/// Returns 0 when the client holds nothing; if it holds several pairs, the one returned
		/// depends on dictionary enumeration order.
		/// </summary>
		public int GetReservedAccountOfClient(string connectionId)
		{
			var aIndex = 0;

			lock (_restrictedConnectionsLock)
			{
				var connection = _restrictedConnections
					.Where(c => (c.Value.ConnectionId == connectionId))
					.Select(c => (c.Value))
					.FirstOrDefault();
				
				if (connection != null)
				{
					aIndex = connection.AccountIndex;
				}
			}

			return aIndex;
		}

		/// <summary>
		/// A free pair counts as allowed for any connection; this lookup reads without taking the
		/// lock.
		/// </summary>
		public bool IsStreamingAllowed(string connectionId, string deviceName, int accountIndex)
		{
			var c = GetConnection(deviceName, accountIndex);

			return (c == null || c.ConnectionId == connectionId);
		}

		/// <summary>
		/// Compares only the account index, not the device name.
		/// </summary>
		public bool IsStreamReservedByClient(string connectionId, int accountIndex)
		{
			var c = GetReservedAccountOfClient(connectionId);

			return (c == accountIndex);
		}

		public void VideoFrameReceived(string connectionId, string deviceName, int accountIndex)
		{
		}

		private StreamingConnection GetConnection(string deviceName, int accountIndex)
		{
			var callIdentifier = GetCallIdentifier(deviceName, accountIndex);

			return _restrictedConnections
				.Where(c => (c.Key.Equals(callIdentifier)))
				.Select(c => (c.Value))
				.FirstOrDefault();
		}

		/// <summary>
		/// Example: device "Cam" with account 2 gives the key "Cam2".
		/// </summary>
		private string GetCallIdentifier(string deviceName, int accountIndex)
		{
			return deviceName + accountIndex;
		}

		/// <summary>
		/// One record per reservation; its one-shot timer is created here and is stopped and closed
		/// on Dispose.
		/// </summary>
		private class StreamingConnection : IDisposable
		{
			private readonly Timer _timer;

			public string ConnectionId { get; }
			public string DeviceName { get; }
			public int AccountIndex { get; }

			public event Action Closed;

			public StreamingConnection(string connectionId, string deviceName, int accountIndex)
			{
				ConnectionId = connectionId;
				DeviceName = deviceName;
				AccountIndex = accountIndex;
				
				// 2000 ms interval; with AutoReset false, the timer fires once per Start.
				_timer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds);
				_timer.AutoReset = false;
				_timer.Elapsed += OnTimerElapsed;
			}

			public void Dispose()
			{
				_timer.Elapsed -= OnTimerElapsed;
				_timer.Stop();
				_timer.Close();
			}

			public void VideoFrameSent()
			{
			}

			private void OnTimerElapsed(object sender, ElapsedEventArgs e)
			{
			}
		}
	}
}
