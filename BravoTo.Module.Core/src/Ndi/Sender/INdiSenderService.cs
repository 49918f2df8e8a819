/*
 * Sender side of NDI streaming. Every send and output call is addressed by account index, studio
 * and device name. Audio arrives as 16-bit PCM with its sampling rate, channel count and
 * timestamp, and video arrives as a VideoBuffer. Events report on-air and channel selection
 * changes and ask for keyframes.
 */
using BravoTo.Module.Core.Models;

using System;


namespace BravoTo.Module.Core.Ndi.Sender
{
    public interface INdiSenderService
    {
        event Action<bool, int, int, string> OnAirStateChanged;


        event Action<int, int, int, string> OutputChannelSelectionChanged;


        /// <summary>
        /// Fires when a keyframe of the stream is required.
        /// </summary>
        event Action<int, string> KeyFrameRequired;


        void SendAudio(int accountIndex, int studio, string deviceName, short[] pcmData, int samplingRate, int channelCount, long timeStamp);


        void SendVideo(int accountIndex, int studio, string deviceName, VideoBuffer video);


        bool IsOutputActive(int accountIndex, int studio, string deviceName);


        /// <summary>
        /// callerInfo defaults to an empty string, so callers may omit it.
        /// </summary>
        void SetOutputState(int accountIndex, int studio, string deviceName, bool set, string callerInfo = "");


        /// <summary>
        /// Reports success through the bool and returns the channels through the out array.
        /// </summary>
        bool GetOutputChannels(int studio, string deviceName, out int[] ndiChannels);


        void SetOutputChannel(int accountIndex, int studio, string deviceName, int ndiChannel);
    }
}
