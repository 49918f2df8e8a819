/*
 * Captures a time-limited text log of the traffic on a SIP transport. The constructor subscribes
 * to every trace event at once, but each handler records only while the timer is enabled, so the
 * timer's Enabled flag is the whole recording state. StartRecording clears the buffer and starts
 * the timer. Either the timer's Elapsed event or StopRecording ends the window. Transport threads
 * and callers share the message list under its own lock, and Dispose detaches every subscription
 * again.
 */
using SIPSorcery.SIP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Timer = System.Timers.Timer;

namespace BravoTo.Module.GarvidexTHPbx.Logging
{
    public class PbxTrafficRecorder : IDisposable
    {
        /// <summary>
        /// This list serves as both the buffer and the lock object. It is cleared only by
        /// StartRecording, so a finished recording stays readable until the next one starts.
        /// </summary>
        private readonly List<string> _recordedMessages = new List<string>();
        private readonly SIPTransport _sipTransport;
        /// <summary>
        /// The interval is the maximum recording length, and Enabled is read by IsRecording as the
        /// recording flag.
        /// </summary>
        private readonly Timer _recordingTimer;

        public DateTime LastRecordingStart { get; private set; }

        /// <summary>
        /// Updated only when StopRecording finds a recording running, so a second stop keeps the
        /// first end time.
        /// </summary>
        public DateTime LastRecordingEnd { get; private set; }

        /// <summary>
        /// Longer limits are capped at 30 seconds, so 120 becomes 30. Values of zero or less pass
        /// through unchanged to the System.Timers.Timer constructor, which rejects intervals that
        /// are not positive.
        /// </summary>
        public PbxTrafficRecorder(SIPTransport sipTransport, int maxRecordingTimeInSec)
        {
            if (maxRecordingTimeInSec > 30)
            {
                maxRecordingTimeInSec = 30;
            }
            _sipTransport = sipTransport;

            // Subscribing here means every event from the transport reaches this object for its
            // whole lifetime. Each handler discards the event unless IsRecording is true.
            _sipTransport.SIPRequestInTraceEvent += OnRequestInTraceEvent;
            _sipTransport.SIPRequestOutTraceEvent += OnRequestOutTraceEvent;
            _sipTransport.SIPResponseInTraceEvent += OnResponseInTraceEvent;
            _sipTransport.SIPResponseOutTraceEvent += OnResponseOutTraceEvent;
            _sipTransport.SIPBadRequestInTraceEvent += OnBadRequestInTraceEvent;
            _sipTransport.SIPBadResponseInTraceEvent += OnBadResponseInTraceEvent;
            _sipTransport.SIPRequestRetransmitTraceEvent += OnRequestRetransmitTraceEvent;
            _sipTransport.SIPResponseRetransmitTraceEvent += OnResponseRetransmitTranceEvent;
            _sipTransport.STUNRequestReceived += OnStunRequestReceived;

            // The timer is created stopped, and a limit of 20 seconds gives an interval of 20000
            // ms.
            _recordingTimer = new Timer(TimeSpan.FromSeconds(maxRecordingTimeInSec).TotalMilliseconds);
            _recordingTimer.Elapsed += OnRecordingTimerElapsed;
        }

        /// <summary>
        /// Removes exactly the handlers added in the constructor so the transport no longer calls
        /// into this object. Then it shuts the timer down. The recorded messages are left in place.
        /// </summary>
        public void Dispose()
        {
            _sipTransport.SIPRequestInTraceEvent -= OnRequestInTraceEvent;
            _sipTransport.SIPRequestOutTraceEvent -= OnRequestOutTraceEvent;
            _sipTransport.SIPResponseInTraceEvent -= OnResponseInTraceEvent;
            _sipTransport.SIPResponseOutTraceEvent -= OnResponseOutTraceEvent;
            _sipTransport.SIPBadRequestInTraceEvent -= OnBadRequestInTraceEvent;
            _sipTransport.SIPBadResponseInTraceEvent -= OnBadResponseInTraceEvent;
            _sipTransport.SIPRequestRetransmitTraceEvent -= OnRequestRetransmitTraceEvent;
            _sipTransport.SIPResponseRetransmitTraceEvent -= OnResponseRetransmitTranceEvent;

            _sipTransport.STUNRequestReceived -= OnStunRequestReceived;

            _recordingTimer.Elapsed -= OnRecordingTimerElapsed;
            _recordingTimer.Stop();
            _recordingTimer.Close();
        }

        /// <summary>
        /// Stopping first resets the countdown. Calling this during a recording therefore discards
        /// the earlier messages and starts a fresh full-length window.
        /// </summary>
        public void StartRecording()
        {
            _recordingTimer.Stop();

            // The buffer is cleared under the same lock that Record uses, because trace events may
            // be adding at the same moment.
            lock (_recordedMessages) _recordedMessages.Clear();
            LastRecordingStart = DateTime.Now;
            _recordingTimer.Start();
        }

        public void StopRecording()
        {
            if (IsRecording())
            {
                _recordingTimer.Stop();
                LastRecordingEnd = DateTime.Now;
            }
        }

        public bool IsRecording()
        {
            return _recordingTimer.Enabled;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while transport threads
        /// keep appending.
        /// </summary>
        public List<string> GetLastRecordedMessages()
        {
            lock (_recordedMessages) return _recordedMessages.ToList();
        }

        /// <summary>
        /// Trace events arrive on transport threads, so adding is locked against Clear or ToList.
        /// </summary>
        private void Record(string msg)
        {
            lock (_recordedMessages) _recordedMessages.Add(msg);
        }

        /// <summary>
        /// StopRecording disables the timer, so the auto-reset timer does not tick again after the
        /// first window ends.
        /// </summary>
        private void OnRecordingTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StopRecording();
        }

        /// <summary>
        /// Incoming entries are marked "Rx" and outgoing ones "Tx", followed by the local time and
        /// the full text of the SIP message.
        /// </summary>
        private void OnRequestInTraceEvent(SIPEndPoint localSIPEndPoint,
            SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (IsRecording())
            {
                string msg =
                    $"Rx <-<-<-<- {DateTime.Now}\n" +
                    $"{sipRequest}";

                Record(msg);
            }
        }

        private void OnRequestOutTraceEvent(SIPEndPoint localSIPEndPoint,
            SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (IsRecording())
            {
                string msg =
                    $"Tx ->->->-> {DateTime.Now}\n" +
                    $"{sipRequest}";

                Record(msg);
            }
        }

        private void OnResponseInTraceEvent(SIPEndPoint localSIPEndPoint,
            SIPEndPoint remoteEndPoint, SIPResponse sipResponse)
        {
            if (IsRecording())
            {
                string msg =
                    $"Rx <-<-<-<- {DateTime.Now}\n" +
                    $"{sipResponse}";

                Record(msg);
            }
        }

        private void OnResponseOutTraceEvent(SIPEndPoint localSIPEndPoint, 
            SIPEndPoint remoteEndPoint, SIPResponse sipResponse)
        {
            if (IsRecording())
            {
                string msg =
                    $"Tx ->->->-> {DateTime.Now}\n" +
                    $"{sipResponse}";

                Record(msg);
            }
        }

        /// <summary>
        /// For a message that failed validation, the entry keeps the failing field, the validation
        /// message and the raw text, and it ends with a newline.
        /// </summary>
        private void OnBadRequestInTraceEvent(SIPEndPoint localSIPEndPoint, SIPEndPoint remotePoint,
            string message, SIPValidationFieldsEnum errorField, string rawMessage)
        {
            if (IsRecording())
            {
                string msg =
                    $"Rx <-<-<-<- {DateTime.Now}\n" +
                    $"Bad request received.\n" +
                    $"Local EP: {localSIPEndPoint}, Remote EP: {remotePoint}\n" +
                    $"Validation field: {errorField}\n" +
                    $"Message: {message}\n" +
                    $"Raw Message: {rawMessage}\n";

                Record(msg);
            }
        }

        private void OnBadResponseInTraceEvent(SIPEndPoint localSIPEndPoint,
            SIPEndPoint remotePoint, string message, SIPValidationFieldsEnum errorField, string rawMessage)
        {
            if (IsRecording())
            {
                string msg =
                    $"Rx <-<-<-<- {DateTime.Now}\n" +
                    $"Bad response received.\n" +
                    $"Local endpoint: {localSIPEndPoint}, Remote endpoint: {remotePoint}\n" +
                    $"Validation field: {errorField}\n" +
                    $"Message: {message}\n" +
                    $"Raw Message: {rawMessage}\n";

                Record(msg);
            }
        }

        /// <summary>
        /// Elapsed time is counted from the transaction's InitialTransmit and formatted with up to
        /// three decimals, so 1.5 seconds prints as "1.5" and 2 seconds as "2".
        /// </summary>
        private void OnRequestRetransmitTraceEvent(SIPTransaction sipTransaction,
            SIPRequest sipRequest, int retransmitNumber)
        {
            if (IsRecording())
            {
                string msg =
                    $"{DateTime.Now} Request retransmit {retransmitNumber} for request {sipRequest.StatusLine}, " +
                    $"initial transmit {DateTime.Now.Subtract(sipTransaction.InitialTransmit).TotalSeconds.ToString("0.###")}s ago.\n";

                Record(msg);
            }
        }

        /// <summary>
        /// Same layout as request retransmits, but it identifies the response by its
        /// ShortDescription.
        /// </summary>
        private void OnResponseRetransmitTranceEvent(SIPTransaction sipTransaction,
            SIPResponse sipResponse, int retransmitNumber)
        {
            if (IsRecording())
            {
                string msg =
                    $"{DateTime.Now} Response retransmit {retransmitNumber} for response {sipResponse.ShortDescription}, " +
                    $"initial transmit {DateTime.Now.Subtract(sipTransaction.InitialTransmit).TotalSeconds.ToString("0.###")}s ago.\n";

                Record(msg);
            }
        }

        /// <summary>
        /// Only the two endpoints are logged, and the STUN buffer content is not recorded.
        /// </summary>
        private void OnStunRequestReceived(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, byte[] buffer, int bufferLength)
        {
            if (IsRecording())
            {
                string msg =
                    $"Rx <-<-<-<- {DateTime.Now}\n" +
                    $"STUN request received.\n" +
                    $"Local endpoint: {localEndPoint}, Remote endpoint: {remoteEndPoint}\n";

                Record(msg);
            }
        }
    }
}
