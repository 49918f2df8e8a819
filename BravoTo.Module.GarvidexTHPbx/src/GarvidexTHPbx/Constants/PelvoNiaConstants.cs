/*
 * Defines the audio formats offered for media negotiation. SupportedAudioFormats takes the three
 * well-known codecs in CommonAudioFormats and appends two 16-bit little-endian mono PCM formats,
 * one at 16 kHz and one at 48 kHz, each with its own dynamic payload ID.
 */
using System.Collections.Generic;
using SIPSorceryMedia.Abstractions;

namespace BravoTo.Module.GarvidexTHPbx.Constants
{
    public static class PelvoNiaConstants
    {
        /// <summary>
        /// This 16 kHz format is the same as Pcm16kHzFormat except for payload ID 97, and it is in
        /// neither list below.
        /// </summary>
        public static AudioFormat Pcm16kHzFormatOld = new AudioFormat(
            codec: AudioCodecsEnum.PCM_S16LE,
            formatID: 97,
            clockRate: 16000,
            channels: 1,
            parameters: null);

        public static AudioFormat Pcm16kHzFormat = new AudioFormat(
            codec: AudioCodecsEnum.PCM_S16LE,
            formatID: 116,
            clockRate: 16000,
            channels: 1,
            parameters: null);

        public static AudioFormat Pcm48kHzFormat = new AudioFormat(
            codec: AudioCodecsEnum.PCM_S16LE,
            formatID: 118,
            clockRate: 48000,
            channels: 1,
            parameters: null);

        public static IEnumerable<AudioFormat> CommonAudioFormats = new List<AudioFormat>
        {
            new AudioFormat(SDPWellKnownMediaFormatsEnum.G722),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU)
        };

        /// <summary>
        /// Static field initializers run in textual order, so CommonAudioFormats must stay declared
        /// above this line, or the List copy constructor would receive null and throw. The
        /// resulting order is G722, PCMA, PCMU, 16 kHz PCM, then 48 kHz PCM.
        /// </summary>
        public static IEnumerable<AudioFormat> SupportedAudioFormats = new List<AudioFormat>(CommonAudioFormats)
            { Pcm16kHzFormat, Pcm48kHzFormat };
    }
}
