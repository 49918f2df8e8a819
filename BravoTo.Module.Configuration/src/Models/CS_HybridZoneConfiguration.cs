/*
 * Three-level zone layout: a zone holds studios, each studio holds caller lines, and further lines
 * sit outside studios in UnassignedCallerLines.
 */
using System;

namespace BravoTo.Module.Configuration.Models
{
    /// <summary>
    /// HybridZoneConfigurationMerge matches zones by HybridDeviceId plus ZoneId and copies every
    /// member except Studios by hand, so a new member here must also be added there.
    /// </summary>
    public class CS_HybridZoneConfiguration
    {
        public string HybridDeviceId { get; set; }
        public int SchemaVersion { get; set; }
        public string SourceVersion { get; set; }
        public DateTime? UpdatedUtc { get; set; }

        public int ZoneId { get; set; }
        public string ZoneName { get; set; }
        public CS_HybridStudioConfiguration[] Studios { get; set; }
        public CS_HybridCallerLine[] UnassignedCallerLines { get; set; }
    }

    public class CS_HybridStudioConfiguration
    {
        public int Studio { get; set; }
        public string Name { get; set; }
        public CS_HybridCallerLine[] CallerLines { get; set; }
    }

    public class CS_HybridCallerLine
    {
        public int Line { get; set; }
        public string Label { get; set; }
        public bool Teams { get; set; }
        public bool WebRtc { get; set; }
        public bool WhatsApp { get; set; }
        public bool Video { get; set; }
    }
}
