/*
 * Provides a static lookup table from each hybrid device type to its display name, number of
 * studios and number of lines.
 */
using System.Collections.Generic;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Ndi;

namespace BravoTo.Module.Core.Constants
{
    public static class HybridConstants
    {
        /// <summary>
        /// Reading this with the indexer throws KeyNotFoundException for a device type that is not
        /// listed, while TryGetValue returns false instead. The two THipPro Lite entries share a
        /// display name and differ only in LineCount (4 and 8), as do the two THipPro entries (8
        /// and 16), so DisplayName alone cannot identify a device type. The dictionary is a single
        /// shared instance, so any change made through it is seen by every caller.
        /// </summary>
        public static Dictionary<HybridDeviceType, HybridDevice> HybridDevices = new Dictionary<HybridDeviceType, HybridDevice>()
        {
            { HybridDeviceType.MAGIC_TH1_GO, new HybridDevice()
            {
                DisplayName = "MAGIC TH1 Go",
                StudioCount = 1,
                LineCount = 1
            } },
            { HybridDeviceType.MAGIC_TH2_PLUS, new HybridDevice()
            {
                DisplayName = "MAGIC TH2 Plus",
                StudioCount = 1,
                LineCount = 2
            } },
            { HybridDeviceType.MAGIC_TH6, new HybridDevice()
            {
                DisplayName = "MAGIC TH6",
                StudioCount = 2,
                LineCount = 6
            } },
            { HybridDeviceType.MAGIC_THIPPRO_LITE_4, new HybridDevice()
            {
                DisplayName = "MAGIC THipPro Lite",
                StudioCount = 2,
                LineCount = 4
            } },
            { HybridDeviceType.MAGIC_THIPPRO_LITE_8, new HybridDevice()
            {
                DisplayName = "MAGIC THipPro Lite",
                StudioCount = 2,
                LineCount = 8
            } },
            { HybridDeviceType.MAGIC_THIPPRO_8, new HybridDevice()
            {
                DisplayName = "MAGIC THipPro",
                StudioCount = 6,
                LineCount = 8
            } },
            { HybridDeviceType.MAGIC_THIPPRO_16, new HybridDevice()
            {
                DisplayName = "MAGIC THipPro",
                StudioCount = 6,
                LineCount = 16
            } },
            { HybridDeviceType.MAGIC_SERVER_BASIC, new HybridDevice()
            {
                DisplayName = "MAGIC Server Basic",
                StudioCount = 2,
                LineCount = 8
            } },
            { HybridDeviceType.MAGIC_SERVER_PROFESSIONAL, new HybridDevice()
            {
                DisplayName = "MAGIC Server Professional",
                StudioCount = 24,
                LineCount = 96
            } } };
    }
}
