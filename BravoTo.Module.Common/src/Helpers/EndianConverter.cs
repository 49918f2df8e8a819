/*
 * Packs each 16-bit value as two bytes, low byte first. The result array must hold at least twice
 * as many bytes as arr has values, or indexing throws.
 */
using System;

namespace BravoTo.Module.Common.Helpers
{
    public class EndianConverter
    {
        public static void ShortToByteLittleEndian(Int16[] arr, Byte[] result)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                result[i * 2] = (byte)arr[i];
                result[i * 2 + 1] = (byte)(arr[i] >> 8);
            }
        }
    }
}
