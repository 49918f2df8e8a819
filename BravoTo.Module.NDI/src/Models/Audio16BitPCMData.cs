/*
 * Describes one block of interleaved 16-bit PCM held in unmanaged memory, with its sample count,
 * rate, channels and timestamp.
 */
using System;

namespace BravoTo.Module.NDI.Models
{
    public class Audio16BitPCMData
    {
        // Pointer to the data.
        public IntPtr Data { get; set; }

        public int SampleCount { get; set; }

        public int SampleRate { get; set; }

        public int ChannelCount { get; set; }

        public long TimeStamp { get; set; }
    }
}
