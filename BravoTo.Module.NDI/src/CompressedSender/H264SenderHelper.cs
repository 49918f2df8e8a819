/*
 * Wraps one already-encoded H.264 access unit into an NDI compressed packet and sends it through
 * an existing NDI send instance. Send builds the video frame descriptor and the packet header. It
 * then lays the header, the frame bytes and any extra data back to back in one unmanaged buffer,
 * followed by a zero pointer-sized terminator. The address and length of each block go into two
 * more unmanaged arrays, which form the scatter structure handed to NDI. All three buffers are
 * freed in a finally block after the send call, and the time of the last completed send is kept
 * for callers.
 */
using BravoTo.Module.NDI.Models;
using NewTek;
using Serilog;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BravoTo.Module.NDI.CompressedSender
{
    public class H264SenderHelper
    {
        public DateTime LastSentFrame => _lastSentFrame;
        private readonly ILogger _logger;
        /// <summary>
        /// Starts at construction time, so LastSentFrame reports object creation until the first
        /// Send completes; it is updated only after send_send_video_scatter returns without
        /// throwing.
        /// </summary>
        private DateTime _lastSentFrame = DateTime.Now;

        public H264SenderHelper(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// keyFrameRequired is true only when NDI reports that a key frame is needed and this frame
        /// is not already an I-frame; the frame is sent either way, so the flag only asks the
        /// caller to produce an I-frame next.
        /// </summary>
        public void Send(H264VideoData frameData, IntPtr sendInstancePtr, out Boolean keyFrameRequired)
        {
            keyFrameRequired = false;

            // We are going to create a standard video frame
            CreateVideoFrames(frameData.Width, frameData.Height, frameData.TimeStamp, out NDIlib.video_frame_v2_t highQualityFrame, out NDIlib.video_frame_v2_t lowQualityFrame);
            if (NDIlib.send_is_keyframe_required(sendInstancePtr, ref highQualityFrame) && !frameData.IsIFrame)
            {
                keyFrameRequired = true;
            }

            //Create the header packet
            NDIlib.compressed_packet_t packet = CreatePacket(frameData.TimeStamp, frameData.IsIFrame, frameData.Data.Length, frameData.ExtraData.Length, out int packetSize);
            // Pointers start at zero so the finally block frees only what was actually allocated
            // if an earlier step throws.
            IntPtr dataPtr = IntPtr.Zero;
            IntPtr dataBlocksPtr = IntPtr.Zero;
            IntPtr dataBlocksSizePtr = IntPtr.Zero;
            try
            {
                //Copy the header packet, data and extra to one array
                dataPtr = Marshal.AllocHGlobal(GetScatterGatherListSize(packetSize, frameData.Data.Length, frameData.ExtraData.Length));
                FillScatterGatherList(dataPtr, packet, packetSize, frameData.Data, frameData.ExtraData, out IntPtr[] dataBlocksList, out Int32[] dataBlocksSizeList);

                // we should marshal memory to unmanaged heap because we need to pass two pointers to NDI
                CreateDataBlocksPointers(dataBlocksList, dataBlocksSizeList, out dataBlocksPtr, out dataBlocksSizePtr);

                // Create and fill scatter gather data structure
                NDIlib.frame_scatter_t scatterGatherData = new NDIlib.frame_scatter_t()
                {
                    p_data_blocks = dataBlocksPtr,
                    p_data_blocks_size = dataBlocksSizePtr
                };
                // The scatter structure only points into the three unmanaged buffers, so they must
                // stay allocated until this call returns.
                NDIlib.send_send_video_scatter(sendInstancePtr, ref highQualityFrame, ref scatterGatherData);
            }
            finally
            {
                //  Clear the unmanaged memory we allocated
                if (dataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataPtr);
                if (dataBlocksPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataBlocksPtr);
                if (dataBlocksSizePtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataBlocksSizePtr);
            }
            _lastSentFrame = DateTime.Now;
        }

        /// <summary>
        /// The 640x360 frame uses the lowest-bandwidth type; Send passes on only the high-quality
        /// frame.
        /// </summary>
        private static void CreateVideoFrames(int width, int height, long timeStamp, out NDIlib.video_frame_v2_t highQualityFrame, out NDIlib.video_frame_v2_t lowQualityFrame)
        {
            highQualityFrame = CreateVideoFrame(width, height, timeStamp, NDIlib.FourCC_video_type_ex_e.FourCC_type_H264_highest_bandwidth);
            lowQualityFrame = CreateVideoFrame(640, 360, timeStamp, NDIlib.FourCC_video_type_ex_e.FourFourCC_type_H264_lowest_bandwidth);
        }

        /// <summary>
        /// The frame carries no pixel data (null p_data, zero size), because the compressed bytes
        /// travel in the scatter list. The aspect ratio is width over height, so 1920x1080 gives
        /// about 1.778.
        /// </summary>
        private static NDIlib.video_frame_v2_t CreateVideoFrame(int width, int height, long timeStamp, NDIlib.FourCC_video_type_ex_e fourCC)
        {
            return new NDIlib.video_frame_v2_t
            {
                xres = width,
                yres = height,
                FourCC = (NDIlib.FourCC_type_e)fourCC,
                frame_rate_N = 10000000,
                frame_rate_D = 1,
                picture_aspect_ratio = (float)width / (float)height,
                frame_format_type = NDIlib.frame_format_type_e.frame_format_type_progressive,
                timecode = NDIlib.send_timecode_synthesize,
                timestamp = timeStamp,
                p_data = IntPtr.Zero,
                line_stride_or_data_size_in_bytes = 0,
                p_metadata = IntPtr.Zero
            };
        }

        /// <summary>
        /// The fixed header length of 48 is also written as the packet version, and the header
        /// fills the first scatter block; flags is 1 for an I-frame, matching the key-frame flag
        /// noted below.
        /// </summary>
        private static NDIlib.compressed_packet_t CreatePacket(long timeStamp, Boolean isIFrame, int dataSize, int extraDataSize, out Int32 packetSize)
        {
            packetSize = 48;
            return new NDIlib.compressed_packet_t()
            {
                version = packetSize,
                fourCC = NDIlib.compressed_FourCC_type_e.FourCC_type_H264,
                pts = timeStamp,
                dts = timeStamp,
                flags = isIFrame ? 1 : 0,
                data_size = dataSize,
                extra_data_size = extraDataSize,
                //flags = 1 - look at libavcodec/avcodec.h (AV_PKT_FLAG_KEY 0x0001 - The packet contains a keyframe)
                //extra_data has a pps sps nalus which is needed to play an encoded video
            };
        }

        /// <summary>
        /// Example in a 64-bit process: 48 + 1000 data + 30 extra + 8 = 1086 bytes, where the last
        /// 8 hold the zero terminator written by FillScatterGatherList.
        /// </summary>
        private static Int32 GetScatterGatherListSize(int packetSize, int dataSize, int extraDataSize)
        {
            // our scatter gather list consists of three blocks, packet, AVCC data and extra data
            return packetSize + dataSize + extraDataSize + IntPtr.Size;
        }

        /// <summary>
        /// Writes into a buffer sized by GetScatterGatherListSize, so both must get the same
        /// lengths. For 48/1000/30 the header sits at 0, the data at 48, the extra data at 1048 and
        /// the terminator at 1078; with no extra data that block is left out of the list and the
        /// terminator sits at 1048.
        /// </summary>
        private static void FillScatterGatherList(IntPtr dataPtr, NDIlib.compressed_packet_t packet, int packetSize, byte[] data, byte[] extraData, out IntPtr[] dataBlocksPtrList, out Int32[] dataBlocksSizeList)
        {
            var dataSize = data.Length;
            var extraDataSize = extraData.Length;
            var dataList = new List<(IntPtr, int)>();
            // First copy the header packet to the beginning
            IntPtr packetPtr = IntPtr.Add(dataPtr, 0);
            Marshal.StructureToPtr(packet, packetPtr, false);
            dataList.Add((packetPtr, packetSize));

            // copy video data right after the header packet
            IntPtr videoDataPtr = IntPtr.Add(dataPtr, packetSize);
            Marshal.Copy(data, 0, videoDataPtr, data.Length);
            dataList.Add((videoDataPtr, dataSize));

            // if we have extra data also copy it 
            IntPtr extraDataPtr = IntPtr.Add(dataPtr, packetSize + dataSize);
            if (extraDataSize > 0)
            {
                Marshal.Copy(extraData, 0, extraDataPtr, extraData.Length);
                dataList.Add((extraDataPtr, extraDataSize));
            }

            // the last item is empty
            IntPtr emptyPtr = IntPtr.Add(dataPtr, packetSize + dataSize + extraDataSize);
            // The last list entry points at this zeroed slot with length 0, marking the end of the
            // blocks.
            Marshal.WriteIntPtr(emptyPtr, IntPtr.Zero);
            dataList.Add((emptyPtr, 0));

            dataBlocksPtrList = dataList.Select(d => d.Item1).ToArray();
            dataBlocksSizeList = dataList.Select(d => d.Item2).ToArray();
        }

        /// <summary>
        /// Copies the addresses and the lengths into two separate unmanaged arrays, one IntPtr and
        /// one Int32 per block, so four blocks in 64-bit take 32 and 16 bytes; the caller owns and
        /// frees both.
        /// </summary>
        private static void CreateDataBlocksPointers(IntPtr[] dataBlocks, Int32[] dataBlocksSize, out IntPtr dataBlocksPtr, out IntPtr dataBlocksSizePtr)
        {
            Int32 ptrSize = IntPtr.Size * dataBlocks.Length;
            dataBlocksPtr = Marshal.AllocHGlobal(ptrSize);
            Marshal.Copy(dataBlocks, 0, dataBlocksPtr, dataBlocks.Length);
            Int32 intSize = sizeof(Int32) * dataBlocksSize.Length;
            dataBlocksSizePtr = Marshal.AllocHGlobal(intSize);
            Marshal.Copy(dataBlocksSize, 0, dataBlocksSizePtr, dataBlocksSize.Length);
        }
    }
}
