namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    /// <summary>
    /// Represents the result of a database connection check.
    /// </summary>
    public class CheckDbConnectionResult
    {
        /// <summary>
        /// Indicates whether the database connection was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Contains an error message if the database connection failed.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
