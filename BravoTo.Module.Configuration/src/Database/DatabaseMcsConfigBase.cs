/*
 * Implements IMcsConfigBase as a partial class whose constructor stores a connection string and a
 * Serilog logger in read-only fields.
 */
using Serilog;

namespace BravoTo.Module.Configuration.Database
{
    public partial class DatabaseMcsConfigBase : IMcsConfigBase
    {
        private readonly ILogger _logger;
        private readonly string _connectionString;

        /// <summary>
        /// Neither argument is checked, so a null is stored as given.
        /// </summary>
        public DatabaseMcsConfigBase(string connectionString, ILogger logger)
        {
            _logger = logger;
            _connectionString = connectionString;
        }
    }
}
