using SkiaSharp;
using System;
using System.Runtime.InteropServices;

namespace BravoTo.Module.Common.Helpers
{
    /// <summary>
    /// Loads an image file (PNG, BMP, JPEG) into an unmanaged I420 buffer, as the video senders
    /// send it.
    /// </summary>
    public static class BmpHelper
    {
        /// <summary>
        /// The buffer is allocated with Marshal.AllocHGlobal and freed by the caller with
        /// Marshal.FreeHGlobal; a buffer passed in is freed first. Width and height are cut to even
        /// numbers, and the stride of the Y plane equals the width.
        /// </summary>
        public static void LoadBitmap(string path, ref IntPtr buffer, out int length, out int width, out int height, out int stride)
        {
            using var bitmap = SKBitmap.Decode(path);
            if (bitmap == null)
            {
                throw new ArgumentException($"Image file {path} could not be read.");
            }

            width = bitmap.Width & ~1;
            height = bitmap.Height & ~1;
            stride = width;
            int ySize = width * height;
            int chromaSize = ySize / 4;
            length = ySize + 2 * chromaSize;

            var data = new byte[length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    SKColor c = bitmap.GetPixel(x, y);
                    data[y * width + x] = ClampToByte(((66 * c.Red + 129 * c.Green + 25 * c.Blue + 128) >> 8) + 16);
                }
            }
            for (int y = 0; y < height; y += 2)
            {
                for (int x = 0; x < width; x += 2)
                {
                    int r = 0, g = 0, b = 0;
                    for (int dy = 0; dy < 2; dy++)
                    {
                        for (int dx = 0; dx < 2; dx++)
                        {
                            SKColor c = bitmap.GetPixel(x + dx, y + dy);
                            r += c.Red;
                            g += c.Green;
                            b += c.Blue;
                        }
                    }
                    r /= 4;
                    g /= 4;
                    b /= 4;
                    int index = (y / 2) * (width / 2) + (x / 2);
                    data[ySize + index] = ClampToByte(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    data[ySize + chromaSize + index] = ClampToByte(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }

            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
            buffer = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, buffer, length);
        }

        private static byte ClampToByte(int value)
        {
            return (byte)Math.Max(0, Math.Min(255, value));
        }
    }
}
