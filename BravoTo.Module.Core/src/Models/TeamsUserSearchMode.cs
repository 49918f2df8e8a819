namespace BravoTo.Module.Core.Models
{
    /// <summary>Defines how a user should be searched</summary>
    public enum TeamsUserSearchMode
    {
        /// <summary>Fuzzy search for mail address and name</summary>
        NAME_AND_MAIL,
        /// <summary>Fuzzy search for name</summary>
        NAME,
        /// <summary>Only complete mail text comparison</summary>
        MAIL
    }
}
