/*
 * Describes one received video frame: its source and socket ids, dimensions, stride, a native
 * buffer pointer with its length, and a timestamp.
 */
using System;
using Microsoft.Skype.Bots.Media;


namespace BravoTo.Module.MicrosoftTeamsBot.Models
{
    public class VideoReceivedEventArgs
    {
        public UInt32 MediaSourceId { get; set; }

        public Int32 SocketId { get; set; }

        public Int32 Width { get; set; }

        public Int32 Height { get; set; }

        public Int32 Stride { get; set; }

        /// <summary>
        /// A raw native address; the frame bytes are read through it, and DataLength gives their
        /// count.
        /// </summary>
        public IntPtr Data { get; set; }

        public Int64 DataLength { get; set; }

        public Int64 TimeStamp { get; set; }
    }
}
