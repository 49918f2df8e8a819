// Stand-in for SIPSorceryMedia.Abstractions and SIPSorcery.Media (audio formats and the audio
// encoder) that 007 and 012 call. The codecs hand on to NAudio.Core. Written from the callers.
using System.Collections.Concurrent;
using System.Net;
using NAudio.Codecs;
using NAudio.Dsp;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>L16 and PCM_S16LE both carry 16-bit little-endian linear samples here.</summary>
    public enum AudioCodecsEnum { PCMU, PCMA, G722, L16, PCM_S16LE, OPUS, Unknown }

    /// <summary>
    /// Only three static payload types are listed here, fewer than the library's enum has. The
    /// AudioFormat constructor that takes this enum parses each name into AudioCodecsEnum, so any
    /// value added here needs a codec of the same name, or Enum.Parse throws.
    /// </summary>
    public enum SDPWellKnownMediaFormatsEnum { PCMU = 0, PCMA = 8, G722 = 9 }

    public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000, Rate48kHz = 48000 }

    public struct AudioFormat
    {
        public AudioCodecsEnum Codec { get; set; }
        public int FormatID { get; set; }
        public string FormatName { get; set; }
        public int ClockRate { get; set; }
        public int RtpClockRate { get; set; }
        public int ChannelCount { get; set; }
        public string Parameters { get; set; }

        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate = 8000, int channels = 1, string parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            FormatName = codec == AudioCodecsEnum.PCM_S16LE ? "L16" : codec.ToString();
            ClockRate = clockRate;
            // G.722 keeps the 8 kHz RTP clock of its static payload type (RFC 3551).
            RtpClockRate = codec == AudioCodecsEnum.G722 ? 8000 : clockRate;
            ChannelCount = channels;
            Parameters = parameters;
        }

        public AudioFormat(SDPWellKnownMediaFormatsEnum knownFormat)
            : this(Enum.Parse<AudioCodecsEnum>(knownFormat.ToString()), (int)knownFormat,
                  knownFormat == SDPWellKnownMediaFormatsEnum.G722 ? 16000 : 8000)
        {
        }

        public bool IsEmpty() => FormatName == null;

        public override string ToString() => $"{FormatID} {FormatName}/{ClockRate}";
    }

    public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
    public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
    public delegate void SourceErrorDelegate(string errorMessage);

    public interface IAudioSource
    {
        event EncodedSampleDelegate OnAudioSourceEncodedSample;
        event RawAudioSampleDelegate OnAudioSourceRawSample;
        event SourceErrorDelegate OnAudioSourceError;
        Task PauseAudio();
        Task ResumeAudio();
        Task StartAudio();
        Task CloseAudio();
        List<AudioFormat> GetAudioSourceFormats();
        void SetAudioSourceFormat(AudioFormat audioFormat);
        void RestrictFormats(Func<AudioFormat, bool> filter);
        void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
        bool HasEncodedAudioSubscribers();
        bool IsAudioSourcePaused();
    }

    public interface IAudioSink
    {
        event SourceErrorDelegate OnAudioSinkError;
        List<AudioFormat> GetAudioSinkFormats();
        void SetAudioSinkFormat(AudioFormat audioFormat);
        void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
        Task PauseAudioSink();
        Task ResumeAudioSink();
        Task StartAudioSink();
        Task CloseAudioSink();
    }

    public class MediaEndPoints
    {
        public IAudioSource AudioSource { get; set; }
        public IAudioSink AudioSink { get; set; }
    }

    /// <summary>Keeps the formats a source offers and the one selected.</summary>
    public class MediaFormatManager<T>
    {
        private List<T> _formats;

        public T SelectedFormat { get; private set; }

        public MediaFormatManager(List<T> supportedFormats)
        {
            _formats = supportedFormats.ToList();
            SelectedFormat = _formats.FirstOrDefault();
        }

        public List<T> GetSourceFormats() => _formats.ToList();

        public void SetSelectedFormat(T format) => SelectedFormat = format;

        public void RestrictFormats(Func<T, bool> filter)
        {
            _formats = _formats.Where(filter).ToList();
            SelectedFormat = _formats.FirstOrDefault();
        }
    }
}

namespace SIPSorcery.Media
{
    /// <summary>
    /// Encodes and decodes G.711 A-law/µ-law, G.722 and 16-bit linear PCM, and resamples, through
    /// NAudio. The G.722 and resampler states persist across frames of one encoder instance.
    /// </summary>
    public class AudioEncoder
    {
        private readonly G722Codec _g722 = new G722Codec();
        private readonly G722CodecState _g722EncodeState = new G722CodecState(64000, G722Flags.None);
        private readonly G722CodecState _g722DecodeState = new G722CodecState(64000, G722Flags.None);
        private readonly ConcurrentDictionary<(int, int), WdlResampler> _resamplers = new ConcurrentDictionary<(int, int), WdlResampler>();

        public List<AudioFormat> SupportedFormats { get; }

        /// <param name="includeLinearFormats">Adds L16 at 8 and 16 kHz.</param>
        /// <param name="includeGarvidexFormats">Adds the studio PCM formats (16 kHz as 116, 48 kHz as 118).</param>
        public AudioEncoder(bool includeLinearFormats = false, bool includeGarvidexFormats = false)
        {
            SupportedFormats = new List<AudioFormat>
            {
                new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU),
                new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA),
                new AudioFormat(SDPWellKnownMediaFormatsEnum.G722)
            };
            if (includeLinearFormats)
            {
                SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.L16, 117, 8000));
                SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.L16, 97, 16000));
            }
            if (includeGarvidexFormats)
            {
                SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.PCM_S16LE, 116, 16000));
                SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.PCM_S16LE, 118, 48000));
            }
        }

        public byte[] EncodeAudio(short[] pcm, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.PCMA:
                    return pcm.Select(s => ALawEncoder.LinearToALawSample(s)).ToArray();
                case AudioCodecsEnum.PCMU:
                    return pcm.Select(s => MuLawEncoder.LinearToMuLawSample(s)).ToArray();
                case AudioCodecsEnum.G722:
                    lock (_g722EncodeState)
                    {
                        var encoded = new byte[pcm.Length / 2];
                        int count = _g722.Encode(_g722EncodeState, encoded, pcm, pcm.Length);
                        return encoded.Take(count).ToArray();
                    }
                case AudioCodecsEnum.L16:
                case AudioCodecsEnum.PCM_S16LE:
                    var bytes = new byte[pcm.Length * 2];
                    Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                    return bytes;
                default:
                    throw new ApplicationException($"Audio format {format.FormatName} cannot be encoded.");
            }
        }

        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.PCMA:
                    return encodedSample.Select(b => ALawDecoder.ALawToLinearSample(b)).ToArray();
                case AudioCodecsEnum.PCMU:
                    return encodedSample.Select(b => MuLawDecoder.MuLawToLinearSample(b)).ToArray();
                case AudioCodecsEnum.G722:
                    lock (_g722DecodeState)
                    {
                        var decoded = new short[encodedSample.Length * 2];
                        int count = _g722.Decode(_g722DecodeState, decoded, encodedSample, encodedSample.Length);
                        return decoded.Take(count).ToArray();
                    }
                case AudioCodecsEnum.L16:
                case AudioCodecsEnum.PCM_S16LE:
                    var pcm = new short[encodedSample.Length / 2];
                    Buffer.BlockCopy(encodedSample, 0, pcm, 0, pcm.Length * 2);
                    return pcm;
                default:
                    throw new ApplicationException($"Audio format {format.FormatName} cannot be decoded.");
            }
        }

        /// <summary>
        /// Resamples mono 16-bit PCM. The resampler keeps its filter state between calls for the
        /// same pair of rates, so consecutive frames join without clicks.
        /// </summary>
        public short[] Resample(short[] pcm, int inRate, int outRate)
        {
            if (inRate == outRate || pcm.Length == 0)
            {
                return pcm;
            }

            var resampler = _resamplers.GetOrAdd((inRate, outRate), _ =>
            {
                var r = new WdlResampler();
                r.SetMode(true, 2, false, 64, 32);
                r.SetFilterParms(0.693f, 0.707f);
                r.SetFeedMode(true);
                r.SetRates(inRate, outRate);
                return r;
            });

            lock (resampler)
            {
                int framesNeeded = resampler.ResamplePrepare(pcm.Length, 1, out Span<float> inBuffer);
                for (int i = 0; i < framesNeeded; i++)
                {
                    inBuffer[i] = pcm[i] / 32768f;
                }
                int outMax = (int)((long)pcm.Length * outRate / inRate) + 2;
                var outBuffer = new float[outMax];
                int produced = resampler.ResampleOut(outBuffer, framesNeeded, outMax, 1);
                var result = new short[produced];
                for (int i = 0; i < produced; i++)
                {
                    result[i] = (short)Math.Clamp(outBuffer[i] * 32768f, short.MinValue, short.MaxValue);
                }
                return result;
            }
        }
    }
}
