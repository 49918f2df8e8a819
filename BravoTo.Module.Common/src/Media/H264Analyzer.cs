/*
 * Passes each frame to an SPS parser and keeps the last positive width, height and frame rate.
 * Frames without an SPS, or parses that yield zero or -1, leave earlier values in place.
 */
using System.Buffers;

namespace BravoTo.Module.Common.Media
{
    public class H264Analyzer
    {
        readonly H264SpsParser _spsParser = new H264SpsParser();

        public int Width { get; private set; }
        public int Height { get; private set; }
        public float Fps { get; private set; }

        public void PushH264Frame(byte[] data)
        {
            _spsParser.GetResolution(data, out var width, out var height, out var fps);

            if (width > 0 && height > 0)
            {
                Width = width;
                Height = height;
            }

            if (fps > 0)
            {
                Fps = fps;
            }
        }
    }
}
