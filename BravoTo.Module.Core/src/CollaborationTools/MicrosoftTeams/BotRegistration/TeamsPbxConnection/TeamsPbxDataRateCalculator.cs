/*
 * Keeps a pair of receive-rate calculators, one for audio and one for video, per call id in a
 * concurrent dictionary. AddCall creates the pair and the push methods feed byte counts into it.
 * GetData reads average bit rates, either summed over all calls or for one key. RemoveCall and
 * Dispose dispose the calculators, and bytes pushed for an id that was never added or is already
 * removed are dropped.
 */
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration.TeamsPbxConnection
{
    public class TeamsPbxDataRateCalculator : IDisposable
    {
        #region - - - - - - Fields - - - - - -

        /// <summary>
        /// Keyed by the id given to AddCall; GetData(int) looks up the same key, so its
        /// accountIndex must be that id.
        /// </summary>
        private readonly ConcurrentDictionary<int, TeamsPbxDataRate> _calls;

        #endregion

        #region - - - - - - Constructors - - - - - -

        public TeamsPbxDataRateCalculator()
        {
            _calls = new ConcurrentDictionary<int, TeamsPbxDataRate>();
        }

        #endregion

        #region - - - - - - IDisposable Support - - - - - -

        /// <summary>
        /// Disposes every pair still registered, then empties the dictionary so later pushes for
        /// old ids are dropped.
        /// </summary>
        public void Dispose()
        {
            foreach (var dataRate in _calls.Values)
            {
                DisposeCall(dataRate);
            }

            _calls.Clear();
        }
        #endregion

        #region - - - - - - Methods - - - - - -

        public void AddCall(int id)
        {
            // TryAdd keeps an existing entry, so adding an id twice leaves its current rates in
            // place and discards the new calculators.
            _ = _calls.TryAdd(id, new TeamsPbxDataRate()
            {
                AudioReceiveRateCalculator = new DataRateCalculator(),
                VideoReceiveRateCalculator = new DataRateCalculator()
            });
        }

        public void RemoveCall(int id)
        {
            if (_calls.TryRemove(id, out TeamsPbxDataRate dataRate))
            {
                DisposeCall(dataRate);
            }
        }

        /// <summary>
        /// Sums the average rates over all registered calls, so with no calls both totals are zero.
        /// Example: audio averages of 64000 and 32000 give AudioRx 96000.
        /// </summary>
        public DataRateInfo GetData()
        {
            return new DataRateInfo()
            {
                AudioRx = _calls.Sum(c => c.Value.AudioReceiveRateCalculator.AvgRateInBitPerSecond),
                VideoRx = _calls.Sum(c => c.Value.VideoReceiveRateCalculator.AvgRateInBitPerSecond),
            };
        }

        /// <summary>
        /// Returns null rather than zero rates when the key is not registered.
        /// </summary>
        public DataRateInfo GetData(int accountIndex)
        {
            if (_calls.TryGetValue(accountIndex, out TeamsPbxDataRate dataRate))
            {
                return new DataRateInfo()
                {
                    AudioRx = dataRate.AudioReceiveRateCalculator.AvgRateInBitPerSecond,
                    VideoRx = dataRate.VideoReceiveRateCalculator.AvgRateInBitPerSecond,
                };
            }

            return null;
        }

        /// <summary>
        /// Unknown ids are ignored, so bytes arriving before AddCall or after RemoveCall are not
        /// counted.
        /// </summary>
        public void PushTeamsAudioReceiveBytes(int id, int bytes)
        {
            if (_calls.TryGetValue(id, out TeamsPbxDataRate dataRate))
                dataRate.AudioReceiveRateCalculator.PushBytes(bytes);
        }

        public void PushTeamsVideoReceiveBytes(int id, int bytes)
        {
            if (_calls.TryGetValue(id, out TeamsPbxDataRate dataRate))
                dataRate.VideoReceiveRateCalculator.PushBytes(bytes);
        }

        private void DisposeCall(TeamsPbxDataRate dataRate)
        {
            dataRate.AudioReceiveRateCalculator.Dispose();
            dataRate.VideoReceiveRateCalculator.Dispose();
        }

        #endregion

        #region - - - - - - Classes, Enums, Structs, Delegates, EventArgs - - - - - -

        private class TeamsPbxDataRate
        {
            public DataRateCalculator AudioReceiveRateCalculator { get; set; }
            public DataRateCalculator VideoReceiveRateCalculator { get; set; }
        }

        #endregion
    }
}
