/*
 * Samples call-quality data from an audio and a video socket every 35 seconds with a timer and
 * exposes the latest snapshot of each through read-only properties. The sockets are only read, and
 * Dispose stops the polling.
 */
using Microsoft.Skype.Bots.Media;
using System;
using System.Timers;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    public class MetricsCollector : IDisposable
    {
        private readonly System.Timers.Timer _timer;

        private readonly IAudioSocket _audioSocket;
        private readonly IVideoSocket _videoSocket;
        private AudioQualityOfExperienceData _audioQoE;
        private VideoQualityOfExperienceData _videoQoE;

        public AudioQualityOfExperienceData AudioQoE => this._audioQoE;
        public VideoQualityOfExperienceData VideoQoE => this._videoQoE;

        public MetricsCollector(IAudioSocket audioSocket, IVideoSocket videoSocket)
        {
            this._audioSocket = audioSocket;
            this._videoSocket = videoSocket;
            _audioQoE = new AudioQualityOfExperienceData();
            _videoQoE = new VideoQualityOfExperienceData();
            // The interval is 35,000 ms, and System.Timers.Timer raises Elapsed repeatedly by
            // default. Until the first tick, about 35 s after construction, the properties return
            // the empty objects created above.
            _timer = new System.Timers.Timer(TimeSpan.FromSeconds(35).TotalMilliseconds);
            _timer.Elapsed += this.OnTimerElapsed;
            _timer.Start();
        }

        public void Dispose()
        {
            // Stops and releases the timer and detaches the handler; the sockets passed in are
            // left untouched.
            _timer.Stop();
            _timer.Close();
            _timer.Elapsed -= this.OnTimerElapsed;
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // A null socket or a null result falls back to an empty data object, so AudioQoE and
            // VideoQoE are never null.
            _audioQoE = this._audioSocket?.GetQualityOfExperienceData() ?? new AudioQualityOfExperienceData();
            _videoQoE = this._videoSocket?.GetQualityOfExperienceData() ?? new VideoQualityOfExperienceData();
        } 

    }
}
