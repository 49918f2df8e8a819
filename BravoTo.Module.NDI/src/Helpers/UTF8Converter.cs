/*
 * Moves strings between managed code and native zero-terminated UTF-8 strings; the pointer that
 * Convert(string) returns is unmanaged memory, which the caller frees with FreeHGlobal.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BravoTo.Module.NDI.Helpers
{
    public static class UTF8Converter
    {
        public static IntPtr Convert(string str)
        {
            var stringBytes = Encoding.UTF8.GetBytes(str);
            // One extra byte holds the terminating zero written below; e.g. "abc" encodes to 3
            // bytes and gets a 4-byte block.
            var ptr = Marshal.AllocHGlobal(stringBytes.Length + 1);
            Marshal.Copy(stringBytes, 0, ptr, stringBytes.Length);
            Marshal.WriteByte(ptr, stringBytes.Length, 0);

            return ptr;
        }

        public static string Convert(IntPtr ptr)
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
    }
}
