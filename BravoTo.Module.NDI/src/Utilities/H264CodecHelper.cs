/*
 * Inspects H.264 byte streams in which NAL units are separated by 00 00 01 or 00 00 00 01 start
 * codes. Start codes are found by a byte-by-byte scan. Each unit's type is the low five bits of
 * the byte after its start code, and types are grouped into slice (VLC) units and all others. On
 * top of this the class answers whether a frame holds slices, non-slice units or an IDR slice,
 * splits a frame into units and formats units as hex for logs.
 */
using BravoTo.Module.NDI.Models;
using System;
using System.Collections.Generic;

namespace BravoTo.Module.NDI.Utilities
{
    public static class H264CodecHelper
    {
        /// <summary>
        /// Each start code found after position 0 closes the unit that runs from offset up to it.
        /// That unit is classified, and the first non-slice unit returns true at once.
        /// </summary>
        public static bool ContainsNonVlcNalUnits(byte[] frame)
        {
            int offset = 0;

            for (int i = 0; i < frame.Length; ++i)
            {
                bool hasNalUnitStartCode = HasNALUnitStartCode(frame, i);
                // i > 0 skips a start code at the very beginning, which opens the first unit
                // rather than closing one.
                if (hasNalUnitStartCode && i > 0)
                {
                    var bytes = frame.AsSpan(offset, i - offset);
                    var type = GetNALUnitType(bytes);
                    var isVlcNalUnit = IsNALUnitVLCType(type);
                    if (!isVlcNalUnit)
                    {
                        return true;
                    }
                    offset = i;
                }
            }

            // The last unit has no start code after it, so it is classified after the loop. With
            // no start code at all, the whole frame is that unit.
            return !IsNALUnitVLCType(GetNALUnitType(frame.AsSpan(offset)));
        }

        /// <summary>
        /// Returns true at the first slice unit found in the frame, the last unit included.
        /// </summary>
        public static bool ContainsVlcNalUnits(byte[] frame)
        {
            int offset = 0;

            for (int i = 0; i < frame.Length; ++i)
            {
                bool hasNalUnitStartCode = HasNALUnitStartCode(frame, i);
                if (hasNalUnitStartCode && i > 0)
                {
                    var bytes = frame.AsSpan(offset, i - offset);
                    var type = GetNALUnitType(bytes);
                    var isVlcNalUnit = IsNALUnitVLCType(type);
                    if (isVlcNalUnit)
                    {
                        return true;
                    }
                    offset = i;
                }
            }

            return IsNALUnitVLCType(GetNALUnitType(frame.AsSpan(offset)));
        }

        /// <summary>
        /// Returns true at the first IDR slice unit found in the frame.
        /// </summary>
        public static bool ContainsIdrNalUnit(byte[] frame)
        {
            // Reads the type right after each start code without cutting units; a span from i is
            // enough because only its first bytes are read.
            for (int i = 0; i < frame.Length; ++i)
            {
                if (HasNALUnitStartCode(frame, i) && GetNALUnitType(frame.AsSpan(i)) == H264NALUType.VLC_CODE_SLICE_OF_IDR_PICTURE)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits at every start code, and each unit keeps its own start code at its front.
        /// </summary>
        public static IEnumerable<byte[]> GetNALUnitsFromFrame(byte[] h264Frame)
        {
            var result = new List<byte[]>();
            var current = new List<byte>();
            for (int i = 0; i < h264Frame.Length; ++i)
            {
                bool hasNalUnitStartCode = HasNALUnitStartCode(h264Frame, i);
                // Count > 1 keeps a 4-byte start code whole. Its inner 00 00 01 begins at the
                // second byte, where current holds one byte, so no one-byte unit is cut off there.
                if (hasNalUnitStartCode && current.Count > 1)
                {
                    result.Add(current.ToArray());
                    current.Clear();
                }

                current.Add(h264Frame[i]);
            }


            // The final unit is added after the loop; an empty frame yields a single empty array.
            result.Add(current.ToArray());
            return result;
        }

        /// <summary>
        /// Keeps each unit's type next to its bytes, in stream order within each list.
        /// </summary>
        public static void SplitH264Frame(byte[] h264Frame, out List<(H264NALUType Type, byte[] Data)> vlcNALUnits, out List<(H264NALUType Type, byte[] Data)> nonVlcNALUnits)
        {
            vlcNALUnits = new List<(H264NALUType Type, byte[] Data)>();
            nonVlcNALUnits = new List<(H264NALUType Type, byte[] Data)>();

            foreach (var nalUnit in GetNALUnitsFromFrame(h264Frame))
            {
                var type = GetNALUnitType(nalUnit);
                var isVlcNalUnit = IsNALUnitVLCType(type);
                if (isVlcNalUnit)
                {
                    vlcNALUnits.Add((type, nalUnit));
                }
                else
                {
                    nonVlcNALUnits.Add((type, nalUnit));
                }
            }
        }

        /// <summary>
        /// Builds one line per unit: the type padded to 40 characters, then the unit's bytes in
        /// hex.
        /// </summary>
        public static string FormatH264Frame(byte[] h264Frame)
        {
            var result = GetNALUnitsFromFrame(h264Frame);
            var str = "";
            foreach (var item in result)
            {
                var nalUnitType = GetNALUnitType(item);

                str += $"{nalUnitType,-40}";

                for (int j = 0; j < item.Length; j++)
                {
                    str += string.Format("{0:X2} ", item[j]);
                    // Hexvalue is to long, only show first 16 bytes.
                    if (j > 15)
                    {
                        str += ".....";
                        break;
                    }
                }

                str += "\n";

            }

            return str;
        }

        private static H264NALUType GetNALUnitType(byte[] nalUnit)
        {
            int v = 0;
            if (Has3ByteStartCode(nalUnit, 0))
            {
                // The low five bits of the header byte give the type; e.g. header 0x65 gives 5, an
                // IDR slice, and 0x67 gives 7, a sequence parameter set.
                v = nalUnit[3] & 0x1f;
            }
            else if (Has4ByteStartCode(nalUnit, 0))
            {
                v = nalUnit[4] & 0x1f;
            }
            // Values not defined in H264NALUType fall back to NON_VLC_UNSPECIFIED, so they count
            // as non-slice units.
            if (Enum.IsDefined(typeof(H264NALUType), v))
            {
                return (H264NALUType)v;
            }

            return H264NALUType.NON_VLC_UNSPECIFIED;
        }

        /// <summary>
        /// Span twin of the array overload, so callers can classify part of a frame without copying
        /// it.
        /// </summary>
        private static H264NALUType GetNALUnitType(Span<byte> nalUnit)
        {
            int v = 0;
            if (Has3ByteStartCode(nalUnit, 0))
            {
                v = nalUnit[3] & 0x1f;
            }
            else if (Has4ByteStartCode(nalUnit, 0))
            {
                v = nalUnit[4] & 0x1f;
            }
            if (Enum.IsDefined(typeof(H264NALUType), v))
            {
                return (H264NALUType)v;
            }

            return H264NALUType.NON_VLC_UNSPECIFIED;
        }

        private static bool IsNALUnitVLCType(H264NALUType type)
        {
            // The five slice-carrying kinds; every other type counts as non-VLC.
            return type == H264NALUType.VLC_CODE_SLICE_OF_NON_IDR_PICTURE
                   || type == H264NALUType.VLC_CODE_SLICE_DATA_PARTITION_A
                   || type == H264NALUType.VLC_CODE_SLICE_DATA_PARTITION_B
                   || type == H264NALUType.VLC_CODE_SLICE_DATA_PARTITION_C
                   || type == H264NALUType.VLC_CODE_SLICE_OF_IDR_PICTURE;
        }

        private static bool HasNALUnitStartCode(byte[] arr, int index)
        {
            return Has3ByteStartCode(arr, index) || Has4ByteStartCode(arr, index);
        }

        private static bool Has3ByteStartCode(byte[] arr, int index)
        {
            // index < Length - 3 also requires one byte after the start code, so the header at
            // index + 3 can be read; e.g. a bare 00 00 01 does not count.
            if (index < arr.Length - 3 && arr[index] == 0 && arr[index + 1] == 0 && arr[index + 2] == 1)
            {
                return true;
            }
            return false;
        }

        private static bool Has3ByteStartCode(Span<byte> arr, int index)
        {
            if (index < arr.Length - 3 && arr[index] == 0 && arr[index + 1] == 0 && arr[index + 2] == 1)
            {
                return true;
            }
            return false;
        }

        private static bool Has4ByteStartCode(byte[] arr, int index)
        {
            // index < Length - 4 likewise makes sure that the header byte at index + 4 exists.
            if (index < arr.Length - 4 && arr[index] == 0 && arr[index + 1] == 0 && arr[index + 2] == 0 && arr[index + 3] == 1)
            {
                return true;
            }
            return false;

        }

        private static bool Has4ByteStartCode(Span<byte> arr, int index)
        {
            if (index < arr.Length - 4 && arr[index] == 0 && arr[index + 1] == 0 && arr[index + 2] == 0 && arr[index + 3] == 1)
            {
                return true;
            }
            return false;

        }
    }
}
