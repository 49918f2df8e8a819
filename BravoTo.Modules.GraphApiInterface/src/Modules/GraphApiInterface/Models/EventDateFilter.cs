namespace BravoTo.Modules.GraphApiInterface.Models
{
    /// <summary>
    /// ALL uses a wide range, with recurring meetings as their occurrences; the others start today.
    /// </summary>
    public enum EventDateFilter
    {
        ALL, TODAY, WEEK, MONTH
    }
}
