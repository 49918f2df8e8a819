/*
 * Polls the Microsoft Graph v1.0 endpoint on a repeating three-minute timer and raises
 * ConnectionStateChanged only when the reachability result differs from the previous check. The
 * constructor starts the timer. Each tick calls CheckConnectionToGraphApi, compares the result
 * with _lastConnectionState, and stores and announces any change. Dispose detaches the handler
 * before stopping and closing the timer.
 */
using System;
using System.Net;
using System.Timers;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.GraphApi
{
    public class GraphApiConnectionObserver : IDisposable
    {
        public event Action<bool> ConnectionStateChanged;

        private readonly Timer _connectionCheckTimer;
        /// <summary>
        /// Starts as false, so an endpoint that is unreachable from the outset raises no event; the
        /// first notification is always a change to true.
        /// </summary>
        private bool _lastConnectionState;

        public GraphApiConnectionObserver()
        {
            // 3 minutes is 180000 ms, so the first check runs only after that interval, not at
            // construction.
            _connectionCheckTimer = new Timer(TimeSpan.FromMinutes(3).TotalMilliseconds);
            _connectionCheckTimer.AutoReset = true;
            _connectionCheckTimer.Elapsed += OnTimerElapsed;
            _connectionCheckTimer.Start();
        }

        public void Dispose()
        {
            _connectionCheckTimer.Elapsed -= OnTimerElapsed;
            _connectionCheckTimer.Stop();
            _connectionCheckTimer.Close();
        }

        private bool CheckConnectionToGraphApi()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://graph.microsoft.com/v1.0");
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
                // A timeout after 10 s, a network error, or a non-success status (which
                // GetResponse throws as a WebException) all land in the catch below and yield
                // false.
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch { }
            return false;
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            var result = CheckConnectionToGraphApi();
            if (result != _lastConnectionState)
            {
                _lastConnectionState = result;
                // Raised on the timer's thread-pool thread, so subscribers must marshal to a UI
                // thread themselves.
                ConnectionStateChanged?.Invoke(result);
            }
        }
    }
}
