/*
 * Keeps at most one NDI receive entry per device name and studio, in a list guarded by a static
 * lock. Start swaps in a fresh entry with a new metrics collector and opens the receiver on a
 * background task. It attaches the receiver only if the entry still wants it. Incoming frames feed
 * the entry's collector, and UYVY or UYVA frames are re-raised through NdiVideoReceived. Stop,
 * ResetConfig and ResetAllConfigs dispose and remove entries.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Ndi;
using Serilog;

namespace BravoTo.Module.Core.Ndi.Receiver
{
	internal class NdiStudioReceiver : INdiReceiverService
	{
		/// <summary>
		/// Receiver stays null until a background open attaches one, while MetricsCollector lasts
		/// as long as the entry does.
		/// </summary>
		private class StudioSourceInfo
		{
			public string? NdiSourceName { get; set; }
			public string? NdiSourceUrl { get; set; }
			public NDIReceiver? Receiver { get; set; }
			public NdiReceiverMetricsCollector? MetricsCollector { get; set; }
			public string DeviceName { get; set; }
			public int Studio { get; set; }
		}

		/// <summary>
		/// This lock is static, so every instance serializes on it even though each instance keeps
		/// its own list.
		/// </summary>
		private static readonly object _sourcesLock = new object();
		private readonly List<StudioSourceInfo> _sources = new List<StudioSourceInfo>();
		private readonly INdiExtensionLicenseProvider _licenseProvider;
		private readonly ILogger _logger;

		public NdiStudioReceiver(INdiExtensionLicenseProvider licenseProvider, ILogger logger)
		{
			_licenseProvider = licenseProvider;
			_logger = logger;
		}

		/// <summary>
		/// Returns a zeroed metrics object when the pair is unknown or has no collector.
		/// </summary>
		public NdiVideoReceiverMetrics GetMetrics(string deviceName, int studio)
			=> _sources.FirstOrDefault(s => s.DeviceName == deviceName && s.Studio == studio)?.MetricsCollector?.GetMetrics()
				?? new NdiVideoReceiverMetrics();

		public IEnumerable<NdiReceiverInfo> GetReceivers()
			=> _sources.Select(s => new NdiReceiverInfo
			{
				DeviceName = s.DeviceName,
				Studio = s.Studio,
				NdiSourceUrl = s.NdiSourceUrl
			}).ToList();

		public void Start(NdiConfig config)
		{
			// With no URL or no license, the method returns early and leaves any existing entry
			// and its receiver running.
			if (string.IsNullOrEmpty(config.NdiSourceUrl) || _licenseProvider.LicenseAvailable(config.DeviceName, config.Studio) == false)
			{
				return;
			}
			StudioSourceInfo? newSource = null;
			lock (_sourcesLock)
			{
				var existing = _sources.FirstOrDefault(s => s.DeviceName == config.DeviceName && s.Studio == config.Studio);
				if (existing != null)
				{
					existing.Receiver?.Dispose();
					existing.MetricsCollector?.Dispose();
					_sources.Remove(existing);
				}
				newSource = new StudioSourceInfo
				{
					DeviceName = config.DeviceName,
					Studio = config.Studio,
					NdiSourceName = config.NdiSourceName,
					NdiSourceUrl = config.NdiSourceUrl,
					MetricsCollector = new NdiReceiverMetricsCollector()
				};
				// The entry is visible without a receiver, so no frames or metrics arrive until
				// the background task attaches one.
				_sources.Add(newSource);
			}
			//NdiReceiver soll asynchron erzeugt werde, da das Öffnen der Quelle etwas dauert (teilweise sogar mehrere Sekunden)
			Task.Run(() =>
			{
				// A null result means creation failed and was logged; the entry then stays without
				// a receiver.
				NDIReceiver? ndiReceiver = CreateNdiReceiver(config.DeviceName, config.Studio, config.NdiSourceName, config.NdiSourceUrl);
				if (newSource != null && ndiReceiver != null)
				{
					lock (_sourcesLock)
					{
						// Attach only if the entry was not stopped or replaced, no receiver was
						// set meanwhile, and the URL is unchanged. For example, if Stop runs
						// before the source opens, Contains is false and the new receiver is
						// disposed below.
						if (_sources.Contains(newSource) && newSource.Receiver == null && newSource.NdiSourceUrl == config.NdiSourceUrl)
						{
							newSource.Receiver = ndiReceiver;
							// Clearing the local hands ownership to the entry, so the dispose
							// below only reaches a receiver that was not attached.
							ndiReceiver = null;
						}
					}
					ndiReceiver?.Dispose();
				}
			});
		}

		public void Stop(string deviceName, int studio)
		{
			lock (_sourcesLock)
			{
				var existing = _sources.FirstOrDefault(s => s.DeviceName == deviceName && s.Studio == studio);
				if (existing != null)
				{
					existing.Receiver?.Dispose();
					existing.MetricsCollector?.Dispose();
					_sources.Remove(existing);
				}
			}
		}

		/// <summary>
		/// Only changes an existing entry and keeps its metrics collector. The replacement receiver
		/// is opened synchronously while the lock is held, and an empty URL creates none.
		/// </summary>
		public void UpdateConfig(NdiConfig config)
		{
			lock (_sourcesLock)
			{
				var source = _sources.FirstOrDefault(s => s.DeviceName == config.DeviceName && s.Studio == config.Studio);
				if (source != null)
				{
					source.NdiSourceName = config.NdiSourceName;
					source.NdiSourceUrl = config.NdiSourceUrl;
					source.Receiver?.Dispose();
					if (string.IsNullOrEmpty(config.NdiSourceUrl) == false)
					{
						source.Receiver = CreateNdiReceiver(config.DeviceName, config.Studio, config.NdiSourceName, config.NdiSourceUrl);
					}
				}
			}
		}

		public void ResetConfig(string deviceName, int studio)
		{
			lock (_sourcesLock)
			{
				var existing = _sources.FirstOrDefault(s => s.DeviceName == deviceName && s.Studio == studio);
				if (existing != null)
				{
					existing.Receiver?.Dispose();
					existing.MetricsCollector?.Dispose();
					_sources.Remove(existing);
				}
			}
		}

		public void ResetAllConfigs()
		{
			lock (_sourcesLock)
			{
				foreach (StudioSourceInfo source in _sources)
				{
					source.Receiver?.Dispose();
					source.MetricsCollector?.Dispose();
				}
				_sources.Clear();
			}
		}

		/// <summary>
		/// Every frame updates the metrics, but only UYVY and UYVA frames are forwarded, both
		/// labelled UYVY. The data pointer is passed on, not the pixels.
		/// </summary>
		private void OnVideoReceived(string deviceName, int studio, Module.Ndi.Models.NdiVideoBuffer videoBuffer)
		{
			StudioSourceInfo? source = _sources.FirstOrDefault(s => s.DeviceName == deviceName && s.Studio == studio);
			if (source != null)
			{
				source.MetricsCollector?.VideoFrameReceived(videoBuffer.Width, videoBuffer.Height, videoBuffer.DataSize);

				if (videoBuffer.Format == Module.Ndi.Models.NdiVideoFormat.UYVY || videoBuffer.Format == Module.Ndi.Models.NdiVideoFormat.UYVA)
				{
					var videoArgs = new NdiVideoReceivedEventArgs
					{
						DeviceName = deviceName,
						Studio = studio,
						Video = new VideoBuffer
						{
							Width = videoBuffer.Width,
							Height = videoBuffer.Height,
							Data = videoBuffer.Data,
							DataSize = videoBuffer.DataSize,
							Fps = videoBuffer.Fps,
							Stride = videoBuffer.Stride,
							TimeStamp = videoBuffer.Timestamp,
							Format = VideoFormat.UYVY
						}
					};
					NdiVideoReceived?.Invoke(this, videoArgs);
				}
			}
		}

		private NDIReceiver? CreateNdiReceiver(string deviceName, int studio, string sourceName, string sourceUrl)
		{
			try
			{
				NDIReceiver ndiReceiver = new NDIReceiver("BravoTo", sourceName, sourceUrl, true);
				// The handler captures deviceName and studio, so frames are routed by those values
				// rather than by which receiver raised them.
				ndiReceiver.VideoReceivedFromNdiReceiver += (_, buf) => OnVideoReceived(deviceName, studio, buf);
				return ndiReceiver;
			}
			catch (Exception ex)
			{
				_logger.Warning(ex, "Unable to create NDI receiver with source url {SourceUrl}.", sourceUrl);
			}
			return null;
		}

		public event EventHandler<NdiVideoReceivedEventArgs>? NdiVideoReceived;
	}
}
