/*
 * Maps a local pixel format, frame size and frame rate to one of the media library's fixed
 * VideoFormat values, and returns false with a null result when nothing matches. Only NV12 and
 * YUY2 are handled; any other format falls through to false. Each branch needs an exact width and
 * height and checks the rate with one of the Is*Fps helpers, which test disjoint rate ranges.
 * Because each size appears at most once per range, any input matches at most one branch, so the
 * order of branches does not change the result.
 */
using BravoTo.Module.Core.Models;

namespace BravoTo.Module.Core.Services
{
    public static class TeamsVideoFormatHelper
    {
        /// <summary>
        /// Every branch uses exact width and height, so a frame one pixel off, or with width and
        /// height swapped for a size listed in only one orientation, finds no format. For example,
        /// NV12 at 1280x720 and 29.97 fps passes Is30Fps and yields NV12_1280x720_30Fps, while 22
        /// fps at the same size falls between the 15 and 30 ranges and yields false.
        /// </summary>
        public static bool TryGetSupportedFormat(int width, int height, VideoFormat format, double fps, out Microsoft.Skype.Bots.Media.VideoFormat teamsVideoFormat)
        {
            // Starts at null so every path that matches no branch returns false with a null out
            // value.
            teamsVideoFormat = null;

            // Portrait sizes come first, then landscape sizes, then 1280x720 and 1920x1080, each
            // at all five rate ranges; the other sizes take only the 15 range, the 30 range, or
            // both for 360x640 and 640x360.
            if (format == VideoFormat.NV12)
            {
                if (width == 180 && height == 320 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_180x320_30Fps; }
                else if (width == 270 && height == 480 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_270x480_15Fps; }
                else if (width == 240 && height == 424 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_240x424_15Fps; }
                else if (width == 360 && height == 640 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_360x640_15Fps; }
                else if (width == 360 && height == 640 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_360x640_30Fps; }
                else if (width == 480 && height == 848 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_480x848_30Fps; }
                else if (width == 540 && height == 960 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_540x960_30Fps; }
                else if (width == 720 && height == 1280 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_720x1280_30Fps; }
                else if (width == 1080 && height == 1920 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1080x1920_30Fps; }
                else if (width == 320 && height == 180 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_320x180_15Fps; }
                else if (width == 480 && height == 270 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_480x270_15Fps; }
                else if (width == 424 && height == 240 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_424x240_15Fps; }
                else if (width == 640 && height == 360 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_640x360_15Fps; }
                else if (width == 640 && height == 360 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_640x360_30Fps; }
                else if (width == 848 && height == 480 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_848x480_30Fps; }
                else if (width == 960 && height == 540 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_960x540_30Fps; }
                else if (width == 1280 && height == 720 && Is1_875Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1280x720_1_875Fps; }
                else if (width == 1280 && height == 720 && Is3_75Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1280x720_3_75Fps; }
                else if (width == 1280 && height == 720 && Is7_5Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1280x720_7_5Fps; }
                else if (width == 1280 && height == 720 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1280x720_15Fps; }
                else if (width == 1280 && height == 720 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1280x720_30Fps; }
                else if (width == 1920 && height == 1080 && Is1_875Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1920x1080_1_875Fps; }
                else if (width == 1920 && height == 1080 && Is3_75Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1920x1080_3_75Fps; }
                else if (width == 1920 && height == 1080 && Is7_5Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1920x1080_7_5Fps; }
                else if (width == 1920 && height == 1080 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1920x1080_15Fps; }
                else if (width == 1920 && height == 1080 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.NV12_1920x1080_30Fps; }
            }
            else if (format == VideoFormat.YUY2)
            {
                // Same sizes and rate checks as the NV12 table, plus three wide, short sizes at
                // the end that exist only for YUY2: 1920x288 in the 30 range, 1280x192 in the 15
                // range and 960x144 in the 7.5 range.
                if (width == 180 && height == 320 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_180x320_30Fps; }
                else if (width == 270 && height == 480 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_270x480_15Fps; }
                else if (width == 240 && height == 424 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_240x424_15Fps; }
                else if (width == 360 && height == 640 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_360x640_15Fps; }
                else if (width == 360 && height == 640 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_360x640_30Fps; }
                else if (width == 480 && height == 848 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_480x848_30Fps; }
                else if (width == 540 && height == 960 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_540x960_30Fps; }
                else if (width == 720 && height == 1280 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_720x1280_30Fps; }
                else if (width == 1080 && height == 1920 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1080x1920_30Fps; }
                else if (width == 320 && height == 180 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_320x180_15Fps; }
                else if (width == 480 && height == 270 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_480x270_15Fps; }
                else if (width == 424 && height == 240 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_424x240_15Fps; }
                else if (width == 640 && height == 360 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_640x360_15Fps; }
                else if (width == 640 && height == 360 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_640x360_30Fps; }
                else if (width == 848 && height == 480 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_848x480_30Fps; }
                else if (width == 960 && height == 540 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_960x540_30Fps; }
                else if (width == 1280 && height == 720 && Is1_875Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1280x720_1_875Fps; }
                else if (width == 1280 && height == 720 && Is3_75Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1280x720_3_75Fps; }
                else if (width == 1280 && height == 720 && Is7_5Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1280x720_7_5Fps; }
                else if (width == 1280 && height == 720 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1280x720_15Fps; }
                else if (width == 1280 && height == 720 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1280x720_30Fps; }
                else if (width == 1920 && height == 1080 && Is1_875Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1920x1080_1_875Fps; }
                else if (width == 1920 && height == 1080 && Is3_75Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1920x1080_3_75Fps; }
                else if (width == 1920 && height == 1080 && Is7_5Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1920x1080_7_5Fps; }
                else if (width == 1920 && height == 1080 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1920x1080_15Fps; }
                else if (width == 1920 && height == 1080 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1920x1080_30Fps; }
                else if (width == 1920 && height == 288 && Is30Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1920x288_30Fps; }
                else if (width == 1280 && height == 192 && Is15Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_1280x192_15Fps; }
                else if (width == 960 && height == 144 && Is7_5Fps(fps)) { teamsVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat.Yuy2_960x144_7_5Fps; }
            }

            // Success depends only on whether one of the branches above assigned the out value.
            return teamsVideoFormat != (Microsoft.Skype.Bots.Media.VideoFormat)null;
        }

        /// <summary>
        /// Exact floating-point equality, so only the value 1.875 itself matches; 1.8 or 2 fall
        /// into no range, and neither does any rate below 3 other than 1.875.
        /// </summary>
        private static bool Is1_875Fps(double fps)
        {
            return fps == 1.875;
        }

        private static bool Is3_75Fps(double fps)
        {
            // Inclusive range from 3 to 5 around the nominal 3.75; a rate between 5 and 6, such as
            // 5.5, falls into no range.
            return 3 <= fps && fps <= 5;
        }

        private static bool Is7_5Fps(double fps)
        {
            // Inclusive range from 6 to 9 around the nominal 7.5; rates between 9 and 10 match
            // nothing.
            return 6 <= fps && fps <= 9;
        }

        private static bool Is15Fps(double fps)
        {
            // Inclusive range from 10 to 20 around the nominal 15; rates between 20 and 25 match
            // nothing.
            return 10 <= fps && fps <= 20;
        }

        private static bool Is30Fps(double fps)
        {
            // Inclusive range from 25 to 35 around the nominal 30; anything above 35 matches
            // nothing.
            return 25 <= fps && fps <= 35;
        }
    }
}
