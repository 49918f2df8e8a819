/*
 * Acts as both audio source and sink for an RTP media session. Outgoing PCM handed to
 * ExternalAudioSourceRawSample is resampled to the selected format's clock rate, encoded, and
 * raised with its RTP duration. Incoming RTP payloads are decoded with the same selected format
 * and raised through AudioReceived. Source and sink share one format manager and one pause flag,
 * so setting either format or pausing either side affects both. The start and close methods
 * complete immediately.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace BravoTo.Module.GarvidexTHPbx.Media
{
    public class PcmAudioEP : IAudioSource, IAudioSink
    {
        private readonly SIPSorcery.Media.AudioEncoder _audioEncoder;
        /// <summary>
        /// This single manager serves both directions. Its selected format drives encoding,
        /// decoding and the resampling target.
        /// </summary>
        private readonly MediaFormatManager<AudioFormat> _audioFormatManager;
        private bool _isPaused;

        public event EncodedSampleDelegate OnAudioSourceEncodedSample;
        public event RawAudioSampleDelegate OnAudioSourceRawSample;
        public event SourceErrorDelegate OnAudioSourceError;
        public event SourceErrorDelegate OnAudioSinkError;
        public event Action<short[], int> AudioReceived;
        public event Action<int> AudioSent;

        /// <summary>
        /// The two flags go to the encoder, and they decide which formats appear in
        /// SupportedFormats, the list the manager starts from.
        /// </summary>
        public PcmAudioEP(bool supportLinearAudioFormats = false, bool supportGarvidexAudioFormats = false)
        {
            _audioEncoder = new SIPSorcery.Media.AudioEncoder(supportLinearAudioFormats, supportGarvidexAudioFormats);
            _audioFormatManager = new MediaFormatManager<AudioFormat>(_audioEncoder.SupportedFormats);
        }

        public Task CloseAudio()
        {
            return Task.CompletedTask;
        }

        public List<AudioFormat> GetAudioSourceFormats()
        {
            return _audioFormatManager.GetSourceFormats();
        }

        public bool HasEncodedAudioSubscribers()
        {
            return OnAudioSourceEncodedSample != null;
        }

        public bool IsAudioSourcePaused()
        {
            return _isPaused;
        }

        public Task StartAudio()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sink formats come from the same source list, because both directions share one manager.
        /// </summary>
        public List<AudioFormat> GetAudioSinkFormats()
        {
            return _audioFormatManager.GetSourceFormats();
        }

        public Task StartAudioSink()
        {
            return Task.CompletedTask;
        }

        public Task CloseAudioSink()
        {
            return Task.CompletedTask;
        }

        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate,
            uint durationMilliseconds, short[] sample)
        {
            EncodeAndSend(sample, (int)samplingRate, durationMilliseconds);
        }

        public Task PauseAudio()
        {
            _isPaused = true;

            return Task.CompletedTask;
        }

        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            _audioFormatManager.RestrictFormats(filter);
        }

        public Task ResumeAudio()
        {
            _isPaused = false;
            return Task.CompletedTask;
        }

        public void SetAudioSourceFormat(AudioFormat audioFormat)
        {
            _audioFormatManager.SetSelectedFormat(audioFormat);
        }

        public void SetAudioSinkFormat(AudioFormat audioFormat)
        {
            _audioFormatManager.SetSelectedFormat(audioFormat);
        }

        /// <summary>
        /// Decoding uses the selected format, and payloadID, ssrc, seqnum, timestamp and marker do
        /// not affect it. AudioReceived receives the decoded samples and the byte length of the
        /// encoded payload.
        /// </summary>
        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
        {
            var audioBytes = payload.Length;

            var sample = _audioEncoder.DecodeAudio(payload, _audioFormatManager.SelectedFormat);

            AudioReceived?.Invoke(sample, audioBytes);
        }

        public Task PauseAudioSink()
        {
            _isPaused = true;
            return Task.CompletedTask;
        }

        public Task ResumeAudioSink()
        {
            _isPaused = false;
            return Task.CompletedTask;
        }

        public MediaEndPoints ToMediaEndPoints()
        {
            return new MediaEndPoints
            {
                AudioSource = this,
                AudioSink = this
            };
        }

        /// <summary>
        /// An empty buffer raises no event. Input whose rate differs from the selected format's
        /// clock rate is resampled first, for example 16000 Hz input when an 8000 Hz format is
        /// selected.
        /// </summary>
        private void EncodeAndSend(short[] pcm, int pcmSampleRate, uint samplePeriodMilliseconds)
        {
            if (pcm.Length > 0)
            {
                if (pcmSampleRate != _audioFormatManager.SelectedFormat.ClockRate)
                {
                    pcm = _audioEncoder.Resample(
                        pcm,
                        pcmSampleRate,
                        _audioFormatManager.SelectedFormat.ClockRate);
                }

                var encodedSample = _audioEncoder
                    .EncodeAudio(pcm, _audioFormatManager.SelectedFormat);

                // The RTP duration is the RTP clock rate divided by 1000, times the period in
                // milliseconds. An RTP clock rate of 8000 and a 20 ms sample give 8 * 20 = 160.
                var sampleDuration =
                    (uint)(_audioFormatManager
                        .SelectedFormat.RtpClockRate / 1000 * samplePeriodMilliseconds);

                OnAudioSourceEncodedSample?.Invoke(sampleDuration, encodedSample);
                // AudioSent reports the encoded size in bytes, not the number of PCM samples.
                AudioSent?.Invoke(encodedSample.Length);
            }
        }
    }
}
