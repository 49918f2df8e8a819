using System;
using System.Threading.Tasks;
using System.Timers;
using BravoTo.Module.MicrosoftTeamsBot.Extensions;
using Microsoft.Graph.Communications.Common;
using Microsoft.Graph.Communications.Common.Telemetry;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    /// <summary>
    /// Calls TimeElapsedAsync every frequency until disposed. A fault of the returned task is
    /// logged to the graph logger and does not stop the timer.
    /// </summary>
    public abstract class TimingEventHandler : ObjectRootDisposable
    {
        private readonly Timer _timer;

        protected TimingEventHandler(TimeSpan frequency, IGraphLogger logger) : base(logger)
        {
            _timer = new Timer(frequency.TotalMilliseconds);
            _timer.Elapsed += this.OnTimerElapsed;
            _timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                _timer.Elapsed -= this.OnTimerElapsed;
                _timer.Stop();
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Called by the timer on a thread-pool thread.
        /// </summary>
        protected abstract Task TimeElapsedAsync(ElapsedEventArgs args);

        private void OnTimerElapsed(object sender, ElapsedEventArgs args)
        {
            this.TimeElapsedAsync(args).ForgetAndLogException(this.GraphLogger, $"Timer event of {this.GetType().Name} failed.");
        }
    }
}
