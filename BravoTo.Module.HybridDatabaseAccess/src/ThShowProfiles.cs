/*
 * Show profile: name, topics, date and time, plus optional studio, layout and colour scheme ids.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThShowProfiles
    {
        public int ShowProfileId { get; set; }
        public string ShowName { get; set; }
        public string ShowTopics { get; set; }
        public DateTime? ShowDateTime { get; set; }
        public short? StudioId { get; set; }
        public int? LayoutId { get; set; }
        public int? ShowColourSchemeId { get; set; }
    }
}
