/*
 * Rates received media as a quality level with flags, and reports a change only when the same new
 * result comes out twice in a row. The one exception is the first rating after NoInfo, which is
 * accepted at once. UpdateFromCounters works from cumulative packet counters: it derives loss per
 * measurement interval and flags a lost stream when the received count stops growing.
 * UpdateFromAverages takes loss and jitter that are already averaged. Both feeds share the
 * baseline flag and evaluation time, are throttled to one evaluation per interval, and pass
 * through Rate and then Report, which owns Current and the pending candidate.
 */
using System;

using BravoTo.Module.Core.Models;

namespace BravoTo.Module.Core.Services.RemoteQuality
{
    /// <summary>
    /// Rating and flags are OR-ed into one byte, and equality and hashing use only that byte, so
    /// two results are equal when their combined bits are equal.
    /// </summary>
    public struct RemoteQualityResult : IEquatable<RemoteQualityResult>
    {
        public RemoteQualityResult(RemoteQualityRating rating, RemoteQualityFlags flags)
        {
            Rating = rating;
            Flags = flags;
        }

        public RemoteQualityRating Rating { get; }

        public RemoteQualityFlags Flags { get; }

        public byte Bits => (byte)((byte)Rating | (byte)Flags);

        /// <summary>
        /// Starting value for both Current and the candidate, so Report accepts the first real
        /// rating at once.
        /// </summary>
        public static RemoteQualityResult NoInfo => new RemoteQualityResult(RemoteQualityRating.NoInfo, RemoteQualityFlags.None);

        public bool Equals(RemoteQualityResult other)
        {
            return Bits == other.Bits;
        }

        public override bool Equals(object obj)
        {
            return obj is RemoteQualityResult r && Equals(r);
        }

        public override int GetHashCode()
        {
            return Bits;
        }

        public override string ToString()
        {
            return $"{Rating} [{Flags}]";
        }
    }

    public class RemoteQualityEvaluator
    {
        /// <summary>
        /// Counter jitter arrives in seconds and Rate expects milliseconds, so 0.025 becomes 25.
        /// </summary>
        private const double WebRtcJitterToMs = 1000.0;

        /// <summary>
        /// False until the first update; the first counter update only records a baseline and rates
        /// nothing.
        /// </summary>
        private bool _hasBaseline;

        private uint _lastPacketsReceived;

        private long _lastPacketsLost;

        private DateTime _lastEvaluationTime;

        /// <summary>
        /// Time the received counter last grew; the stream-lost check measures from here.
        /// </summary>
        private DateTime _lastPacketTime;

        /// <summary>
        /// Stays false until the received counter grows after the first baseline, so a stream that
        /// never started is not reported as lost.
        /// </summary>
        private bool _packetsSeen;

        /// <summary>
        /// Last result passed to Report; a result that differs from Current is adopted only when it
        /// equals this.
        /// </summary>
        private RemoteQualityResult _candidate = RemoteQualityResult.NoInfo;

        public RemoteQualityResult Current { get; private set; } = RemoteQualityResult.NoInfo;

        public bool UpdateFromCounters(
            uint packetsReceived,
            long packetsLost,
            double jitterSeconds,
            DateTime now,
            ConnectionQualityThresholds thresholds)
        {
            // A first call, or either counter going backwards, only resets the baseline; otherwise
            // the deltas below would be negative.
            if (!_hasBaseline || packetsReceived < _lastPacketsReceived || packetsLost < _lastPacketsLost)
            {
                SetBaseline(packetsReceived, packetsLost, now);

                return false;
            }

            if (packetsReceived > _lastPacketsReceived)
            {
                _lastPacketTime = now;

                _packetsSeen = true;
            }

            if (!_packetsSeen)
            {
                return false;
            }

            // A StreamLostSec of zero or less is raised to 1 second. For example, with 5 seconds,
            // a last packet at t=10 and now t=15, 5 >= 5 yields Bad with StreamLost, and the
            // baseline restarts the interval.
            if ((now - _lastPacketTime).TotalSeconds >= Math.Max(1, thresholds.StreamLostSec))
            {
                SetBaseline(packetsReceived, packetsLost, now);

                return Report(new RemoteQualityResult(RemoteQualityRating.Bad, RemoteQualityFlags.StreamLost));
            }

            // Evaluates at most once per MeasurementIntervalSec, which is also raised to at least
            // 1 second.
            if ((now - _lastEvaluationTime).TotalSeconds < Math.Max(1, thresholds.MeasurementIntervalSec))
            {
                return false;
            }

            // The backwards check above guarantees packetsReceived >= _lastPacketsReceived, so the
            // unsigned subtraction cannot wrap.
            var deltaReceived = (long)(packetsReceived - _lastPacketsReceived);

            var deltaLost = packetsLost - _lastPacketsLost;

            // The baseline moves before the empty-interval check, so an interval without traffic
            // still starts a fresh window.
            SetBaseline(packetsReceived, packetsLost, now);

            if ((deltaReceived + deltaLost) <= 0)
            {
                return false;
            }

            // Loss is the share of expected packets: 95 received and 5 lost give 100 * 5 / 100 =
            // 5%.
            var lossPercent = 100.0 * deltaLost / (deltaReceived + deltaLost);

            return Report(Rate(lossPercent, jitterSeconds * WebRtcJitterToMs, thresholds));
        }

        /// <summary>
        /// A zero packet total yields nothing. The first call with packets rates at once; later
        /// calls wait out the interval. The counter baseline is left untouched.
        /// </summary>
        public bool UpdateFromAverages(
            double lossPercent,
            TimeSpan jitter,
            uint totalPackets,
            DateTime now,
            ConnectionQualityThresholds thresholds)
        {
            if (totalPackets == 0)
            {
                return false;
            }
            else if (_hasBaseline)
            {
                if ((now - _lastEvaluationTime).TotalSeconds < Math.Max(1, thresholds.MeasurementIntervalSec))
                {
                    return false;
                }
            }

            _hasBaseline = true;
			_lastEvaluationTime = now;

			return Report(Rate(lossPercent, jitter.TotalMilliseconds, thresholds));
        }

        /// <summary>
        /// Loss chooses the base rating: at or above BadLossPercent it is Bad, above
        /// AcceptableLossPercent it is Acceptable, otherwise Perfect. Jitter over the limit adds
        /// HighJitter and lowers only Perfect to Acceptable. For example, loss 1% with
        /// AcceptableLossPercent 2 and jitter 40 ms against a limit of 30 gives Acceptable with
        /// HighJitter.
        /// </summary>
        internal static RemoteQualityResult Rate(double lossPercent, double jitterMs, ConnectionQualityThresholds thresholds)
        {
            RemoteQualityRating rating;

            RemoteQualityFlags flags = RemoteQualityFlags.None;

            if (lossPercent >= thresholds.BadLossPercent)
            {
                rating = RemoteQualityRating.Bad;

                flags |= RemoteQualityFlags.PacketLossHighRate;
            }
            else if (lossPercent > thresholds.AcceptableLossPercent)
            {
                rating = RemoteQualityRating.Acceptable;

                flags |= RemoteQualityFlags.PacketLossLowRate;
            }
            else
            {
                rating = RemoteQualityRating.Perfect;
            }

            if (jitterMs > thresholds.JitterLimitMs)
            {
                flags |= RemoteQualityFlags.HighJitter;

                if (rating == RemoteQualityRating.Perfect)
                {
                    rating = RemoteQualityRating.Acceptable;
                }
            }

            return new RemoteQualityResult(rating, flags);
        }

        /// <summary>
        /// _lastPacketTime is set only on the very first baseline, so later resets such as a
        /// counter restart do not restart the stream-lost clock.
        /// </summary>
        private void SetBaseline(uint packetsReceived, long packetsLost, DateTime now)
        {
            if (!_hasBaseline)
            {
                _lastPacketTime = now;
            }

            _hasBaseline = true;

            _lastPacketsReceived = packetsReceived;

            _lastPacketsLost = packetsLost;

            _lastEvaluationTime = now;
        }

        /// <summary>
        /// Debounces changes. With Current at Perfect, a first Bad only becomes the candidate; a
        /// second Bad matches the candidate, becomes Current and returns true. A result equal to
        /// Current replaces the candidate, so a lone differing result in between is forgotten.
        /// </summary>
        private bool Report(RemoteQualityResult result)
        {
            if (result.Equals(Current))
            {
                _candidate = result;

                return false;
            }

            if (Current.Rating == RemoteQualityRating.NoInfo || result.Equals(_candidate))
            {
                Current = result;

                _candidate = result;

                return true;
            }

            _candidate = result;

            return false;
        }
    }
}
