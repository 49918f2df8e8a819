/*
 * Describes a competition or event: prize details, counts, location and date, studio, layout and
 * filter links, and stamp bytes.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCompetition
    {
        public int CompetitionId { get; set; }
        public string Description { get; set; }
        public string Prize { get; set; }
        public decimal? PrizeValue { get; set; }
        /// <summary>
        /// PrizeQuantity and CountAvailable are separate short? values; nothing here keeps
        /// CountAvailable at or below PrizeQuantity or lowers it.
        /// </summary>
        public short? PrizeQuantity { get; set; }
        public short? CountAvailable { get; set; }
        public string RadioProgram { get; set; }
        public string ResponsiblePerson { get; set; }
        public short? CompetitionStatus { get; set; }
        public string Location { get; set; }
        public DateTime? EventDate { get; set; }
        public byte? StudioId { get; set; }
        public int? LayoutId { get; set; }
        public int? FilterId { get; set; }
        public bool? AutoContingent { get; set; }
        public bool? Event { get; set; }
        public DateTime? LastChange { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
        public bool? StudioWideActivated { get; set; }
        /// <summary>
        /// This is a byte, so when set it holds a value from 0 to 255.
        /// </summary>
        public byte? PrizesPerWinner { get; set; }
    }
}
