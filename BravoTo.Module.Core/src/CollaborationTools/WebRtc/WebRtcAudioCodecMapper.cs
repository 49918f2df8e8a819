/*
 * Converts the WebRTC native library's audio codec enum into the domain GarvidexAudioCodec enum,
 * one value at a time, so that code outside the WebRTC layer can work with the domain type.
 */
using WebRtcNativeSharp.Models;
using GarvidexAudioCodec = BravoTo.Module.Domain.Enums.GarvidexAudioCodec;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    internal static class WebRtcAudioCodecMapper
    {
        public static GarvidexAudioCodec ToGarvidexAudioCodec(WebRtcNativeSharp.Models.AudioCodec codec)
        {
            switch (codec)
            {
                case WebRtcNativeSharp.Models.AudioCodec.G711PCMA:
                    return GarvidexAudioCodec.G711PCMA;

                case WebRtcNativeSharp.Models.AudioCodec.G711PCMU:
                    return GarvidexAudioCodec.G711PCMU;

                case WebRtcNativeSharp.Models.AudioCodec.G722:
                    return GarvidexAudioCodec.G722;

                case WebRtcNativeSharp.Models.AudioCodec.OPUS:
                    return GarvidexAudioCodec.OPUS;

                // Any codec without its own case here maps to NONE rather than throwing an
                // exception.
                default:
                    return GarvidexAudioCodec.NONE;
            }
        }
    }
}
