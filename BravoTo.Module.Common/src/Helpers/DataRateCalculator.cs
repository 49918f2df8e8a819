/*
 * Counts bytes that callers push. Once a second, on the timer's thread, it turns the count into
 * bits and kilobits per second and resets it. The rate properties therefore always show the last
 * completed one-second window.
 */
using System;
using System.Timers;

namespace BravoTo.Module.Common.Helpers
{
    public class DataRateCalculator
    {
        public long AvgRateInBitPerSecond { get; private set; }
        public float AvgRateInKBitPerSecond { get; private set; }

        private readonly Timer _timer;
        private int _byteCounter;
        public DataRateCalculator()
        {
            _timer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            _timer.AutoReset = true;
            _timer.Elapsed += OnTimerElapsed;
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Stop();
            _timer.Close();
            _timer.Dispose();
        }

        public void PushBytes(int bytes)
        {
            _byteCounter += bytes;
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The window is one second, so bytes times 8 is bits per second; e.g. 12,500 bytes
            // gives 100,000 bit/s and 100 kbit/s.
            AvgRateInBitPerSecond = _byteCounter * 8;
            AvgRateInKBitPerSecond = AvgRateInBitPerSecond / 1000f;
            _byteCounter = 0;
        }
    }
}
