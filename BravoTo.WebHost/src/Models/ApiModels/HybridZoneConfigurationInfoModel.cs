/*
 * Describes one zone as a tree: the zone holds its studios, and each studio holds its caller
 * lines. Lines that belong to no studio sit in a separate list. Each caller line marks the
 * channels it supports with four booleans.
 */
using System;
using System.Collections.Generic;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class HybridZoneConfigurationInfoModel
    {
        public int SchemaVersion { get; set; }
        public string DeviceName { get; set; }
        public string SourceVersion { get; set; }
        /// <summary>
        /// Nullable, so a missing timestamp stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? TimestampUtc { get; set; }
        public int ZoneId { get; set; }
        public string ZoneName { get; set; }
        /// <summary>
        /// Neither list has an initializer, so both stay null until they are set.
        /// </summary>
        public List<HybridStudioConfigurationInfoModel> Studios { get; set; }
        public List<HybridCallerLineInfoModel> UnassignedCallerLines { get; set; }
    }

    public class HybridStudioConfigurationInfoModel
    {
        public int Studio { get; set; }
        public string Name { get; set; }
        public List<HybridCallerLineInfoModel> CallerLines { get; set; }
    }

    public class HybridCallerLineInfoModel
    {
        public int Line { get; set; }
        public string Label { get; set; }
        public bool Teams { get; set; }
        public bool WebRtc { get; set; }
        public bool WhatsApp { get; set; }
        public bool Video { get; set; }
    }
}
