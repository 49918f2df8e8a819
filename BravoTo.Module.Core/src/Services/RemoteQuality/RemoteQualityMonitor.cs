/*
 * Polls the active calls once per second and keeps one quality evaluator per call, keyed by device
 * name, account index and tool. Each pass runs under one lock. It registers new calls with a
 * NoInfo mark, feeds each call's current audio statistics to its evaluator and pushes the result
 * through the apply callback only when it changed. It then clears the mark of calls that
 * disappeared. SetSettings swaps the thresholds and resets all tracking, and Start must be called
 * before any pass runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using BravoTo.Module.Core.Models;
using Serilog;

namespace BravoTo.Module.Core.Services.RemoteQuality
{
    /// <summary>
    /// Watches all active hybrid calls, evaluates the remote connection quality of the
    /// other participants (server side) and applies the result via a callback.
    /// One timer pass covers all devices and all pairs at once, so no background tasks
    /// are needed and the already available statistics are only read and evaluated.
    /// </summary>
    public class RemoteQualityMonitor : IDisposable
    {
        /// <summary>
        /// Pairs the call info captured when the call was first seen with the evaluator that keeps
        /// that call's quality state between passes.
        /// </summary>
        private class TrackedCall
        {
            public CollaborationServerCallInfo CallInfo { get; set; }
            public RemoteQualityEvaluator Evaluator { get; set; }
        }

        private readonly Func<IEnumerable<CollaborationServerCallInfo>> _getCalls;
        private readonly Func<string, int, AudioStatistics> _getAudioStatistics;
        private readonly Action<CollaborationServerCallInfo, byte> _applyQuality;
        private readonly ILogger _logger;
        private readonly Timer _timer;
        /// <summary>
        /// Serializes settings changes with timer passes; System.Timers.Timer raises Elapsed on
        /// pool threads, so passes could otherwise overlap.
        /// </summary>
        private readonly object _lock = new object();

        private readonly Dictionary<string, TrackedCall> _calls = new Dictionary<string, TrackedCall>();
        private ConnectionQualitySettings _settings = new ConnectionQualitySettings();

        public RemoteQualityMonitor(
            Func<IEnumerable<CollaborationServerCallInfo>> getCalls,
            Func<string, int, AudioStatistics> getAudioStatistics,
            Action<CollaborationServerCallInfo, byte> applyQuality,
            ILogger logger)
        {
            _getCalls = getCalls;
            _getAudioStatistics = getAudioStatistics;
            _applyQuality = applyQuality;
            _logger = logger;
            // One-second interval; AutoReset keeps its default of true, so ticks continue until
            // Dispose.
            _timer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            _timer.Elapsed += OnTimerElapsed;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Close();
        }

        public ConnectionQualitySettings GetSettings()
        {
            lock (_lock)
            {
                // Returns the stored settings object itself.
                return _settings;
            }
        }

        public void SetSettings(ConnectionQualitySettings settings)
        {
            lock (_lock)
            {
                var wasEnabled = _settings.Enabled;

                // null falls back to default settings.
                _settings = settings ?? new ConnectionQualitySettings();

                // Only a switch from enabled to disabled clears the marks, because later passes
                // return early while disabled and would never do it.
                if (wasEnabled && !_settings.Enabled)
                {
                    // feature switched off: remove all marks and forget the calls
                    foreach (var call in _calls.Values)
                    {
                        Apply(call.CallInfo, RemoteQualityResult.NoInfo);
                    }
                }

                // Tracking is cleared on every settings change, so evaluators restart under the
                // new thresholds. Calls that are still active are re-added on the next pass and
                // first marked NoInfo.
                _calls.Clear();
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // A failing pass is only logged; the next tick tries again.
                Evaluate(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Remote quality evaluation failed.");
            }
        }

        /// <summary>
        /// Takes the time as a parameter instead of reading the clock; the timer passes
        /// DateTime.UtcNow.
        /// </summary>
        internal void Evaluate(DateTime now)
        {
            lock (_lock)
            {
                if (!_settings.Enabled)
                {
                    return;
                }

                // A null call list counts as no calls, so every tracked call is then treated as
                // removed below.
                var activeCalls = _getCalls()?.ToList() ?? new List<CollaborationServerCallInfo>();
                var activeKeys = new HashSet<string>();

                foreach (var callInfo in activeCalls)
                {
                    var key = GetKey(callInfo);
                    activeKeys.Add(key);

                    if (!_calls.TryGetValue(key, out var tracked))
                    {
                        tracked = new TrackedCall
                        {
                            CallInfo = callInfo,
                            Evaluator = new RemoteQualityEvaluator()
                        };
                        _calls.Add(key, tracked);

                        // initial state until data is available
                        Apply(callInfo, RemoteQualityResult.NoInfo);
                    }

                    try
                    {
                        // A failure for one call is logged at verbose level and does not stop the
                        // other calls in this pass.
                        EvaluateCall(tracked, now);
                    }
                    catch (Exception ex)
                    {
                        _logger.Verbose(ex, "Remote quality of {DeviceName}/{AccountIndex} not evaluated.",
                            callInfo.HybridDeviceName, callInfo.AccountIndex);
                    }
                }

                // calls that no longer exist: remove info and forget them
                var removedKeys = _calls.Keys.Where(k => !activeKeys.Contains(k)).ToList();
                // Keys were copied to a list first, because removing entries while enumerating the
                // dictionary would throw.
                foreach (var key in removedKeys)
                {
                    Apply(_calls[key].CallInfo, RemoteQualityResult.NoInfo);
                    _calls.Remove(key);
                }
            }
        }

        private void EvaluateCall(TrackedCall call, DateTime now)
        {
            // Thresholds depend on the call's tool, so the same statistics can rate differently
            // per tool.
            var thresholds = _settings.GetThresholds(call.CallInfo.Tool);
            var statistics = _getAudioStatistics(call.CallInfo.HybridDeviceName, call.CallInfo.AccountIndex);

            bool changed = false;

            // Statistics of any other type, or null, leave changed false, so nothing is applied
            // for that call in this pass.
            if (statistics is WebRtcAudioStatistics webRtc)
            {
                // cumulative counters: loss is calculated as delta of this interval
                changed = call.Evaluator.UpdateFromCounters(
                    webRtc.InboundStats.PacketsReceived,
                    webRtc.InboundStats.PacketsLost,
                    webRtc.InboundStats.Jitter,
                    now,
                    thresholds);
            }
            else if (statistics is MsTeamsAudioStatistics teams)
            {
                // value maintained by the bot message: averages of the last reporting interval
                var networkMetrics = teams.NetworkStats ?? new MsTeamsNetworkMetrics();

                // interaction of the other participant (our receive and our send link)
                var remoteLoss = Math.Max(
                    networkMetrics.AverageInboundPacketLossRateInPercentage,
                    networkMetrics.AverageOutboundPacketLossRateInPercentage);

                // The worse of inbound and outbound average loss is used, so 1.5 % inbound and 3.0
                // % outbound rate the call on 3.0 %.
                changed = call.Evaluator.UpdateFromAverages(
                    remoteLoss,
                    teams.AverageInboundNetworkJitter,
                    teams.PacketsReceived,
                    now,
                    thresholds);
            }

            if (changed)
            {
                _logger.Debug("Remote quality {DeviceName}/{AccountIndex} ({Tool}): {Rating} {Flags}",
                    call.CallInfo.HybridDeviceName, call.CallInfo.AccountIndex, call.CallInfo.Tool,
                    call.Evaluator.Current.Rating, call.Evaluator.Current.Flags);

                Apply(call.CallInfo, call.Evaluator.Current);
            }
        }

        private void Apply(CollaborationServerCallInfo callInfo, RemoteQualityResult result)
        {
            try
            {
                // Only the result's byte form reaches the callback. Its failures are logged, so
                // one broken call cannot abort the pass.
                _applyQuality(callInfo, result.Bits);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Set remote quality on {DeviceName}/{AccountIndex} failed.",
                    callInfo.HybridDeviceName, callInfo.AccountIndex);
            }
        }

        private static string GetKey(CollaborationServerCallInfo callInfo)
        {
            // Device A, account 2 and tool T give "A|2|T". A change of tool makes a new key, so
            // the call is tracked afresh.
            return $"{callInfo.HybridDeviceName}|{callInfo.AccountIndex}|{callInfo.Tool}";
        }
    }
}
