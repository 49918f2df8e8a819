namespace BravoTo.Module.Core.Models
{
    /// <summary>Filter type for searching teams meetings by date</summary>
    public enum TeamsMeetingSearchDateFilter
    {
        /// <summary>Include online meetings which occur since 24h or future days</summary>
        ALL,
        /// <summary>Online meetings since 24h or today</summary>
        TODAY,
        /// <summary>Online meetings since 7 days or the current week</summary>
        WEEK,
        /// <summary>Online meetings since 31 days or the current month</summary>
        MONTH
    }
}
