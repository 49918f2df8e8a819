/*
 * Holds a named, dated list of up to sixteen channels, each with a nullable int and a number
 * string. The channels are flat numbered properties with no array or indexer. Code that handles
 * channel n must name Channel{n} and Channel{n}Number directly; channel 5, for instance, uses
 * Channel5 and Channel5Number.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThPreselectedLine
    {
        public int ListId { get; set; }
        public string ListName { get; set; }
        public DateTime? ListDate { get; set; }
        public string ListDescription { get; set; }
        /// <summary>
        /// A null leaves that channel unassigned. Nothing here keeps each int in step with its
        /// number string.
        /// </summary>
        public int? Channel1 { get; set; }
        public int? Channel2 { get; set; }
        public int? Channel3 { get; set; }
        public int? Channel4 { get; set; }
        public int? Channel5 { get; set; }
        public int? Channel6 { get; set; }
        public int? Channel7 { get; set; }
        public int? Channel8 { get; set; }
        public int? Channel9 { get; set; }
        public int? Channel10 { get; set; }
        public int? Channel11 { get; set; }
        public int? Channel12 { get; set; }
        public int? Channel13 { get; set; }
        public int? Channel14 { get; set; }
        public int? Channel15 { get; set; }
        public int? Channel16 { get; set; }
        public string Channel1Number { get; set; }
        public string Channel2Number { get; set; }
        public string Channel3Number { get; set; }
        public string Channel4Number { get; set; }
        public string Channel5Number { get; set; }
        public string Channel6Number { get; set; }
        public string Channel7Number { get; set; }
        public string Channel8Number { get; set; }
        public string Channel9Number { get; set; }
        public string Channel10Number { get; set; }
        public string Channel11Number { get; set; }
        public string Channel12Number { get; set; }
        public string Channel13Number { get; set; }
        public string Channel14Number { get; set; }
        public string Channel15Number { get; set; }
        public string Channel16Number { get; set; }
        /// <summary>
        /// Unlike the channel fields, SystemIndex is a non-nullable int and reads 0 until it is
        /// set.
        /// </summary>
        public int SystemIndex { get; set; }
    }
}
