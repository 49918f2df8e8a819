/*
 * Adds up the bytes of received video frames and turns them into a bytes-per-second rate every
 * three seconds on a timer thread. Each frame overwrites the frame width and height. GetMetrics
 * returns the same live metrics object that both paths write to.
 */
using System;
using System.Timers;

namespace BravoTo.Module.Core.Ndi.Receiver
{
    internal class NdiReceiverMetricsCollector: IDisposable
    {
        /// <summary>
        /// Length of the measurement window in seconds, and also the divisor that turns the
        /// window's byte total into a per-second rate.
        /// </summary>
        private const int _measurementTimeInterval = 3;

        private readonly Timer _dataRateTimer;
        private readonly NdiVideoReceiverMetrics _metrics;

        private int _bytesCounter;

        public NdiReceiverMetricsCollector()
        {
            _metrics = new NdiVideoReceiverMetrics();

            _dataRateTimer = new Timer(TimeSpan.FromSeconds(_measurementTimeInterval).TotalMilliseconds);
            _dataRateTimer.Elapsed += OnDataRateTimerElapsed;
            _dataRateTimer.Start();
        }

        public void Dispose()
        {
            _dataRateTimer.Elapsed -= OnDataRateTimerElapsed;
            _dataRateTimer.Stop();
            _dataRateTimer.Close();
        }

        public void VideoFrameReceived(int width, int height, int dataSizeInBytes)
        {
            _metrics.Width = width;
            _metrics.Height = height;
            // The add is interlocked because the timer callback runs on a thread-pool thread,
            // separate from whoever reports frames.
            System.Threading.Interlocked.Add(ref _bytesCounter, dataSizeInBytes);
        }

        public NdiVideoReceiverMetrics GetMetrics()
        {
            return _metrics;
        }

        private void OnDataRateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Reads and zeroes the counter in one atomic step, so bytes added during the tick are
            // neither lost nor counted twice. Example: 9,000,000 bytes in one window gives
            // 3,000,000 per second, and integer division drops any remainder.
            var bytes = System.Threading.Interlocked.Exchange(ref _bytesCounter, 0);
            _metrics.BytesReceivedPerSecond = bytes / _measurementTimeInterval;
        }
    }
}
