using BravoTo.Module.HybridDatabaseAccess;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace BravoTo.Lower.Tests
{
    /// <summary>
    /// The hybrid database is SQL Server; tests deriving from this run HybridDbInterface through its
    /// options constructor on an in-memory SQLite database of the same schema.
    /// </summary>
    public abstract class SqliteHybridDbTests : IDisposable
    {
        private readonly SqliteConnection _connection = new("DataSource=:memory:");
        protected readonly HybridDbInterface _db;

        protected SqliteHybridDbTests()
        {
            _connection.Open();
            var options = new DbContextOptionsBuilder<HybridDbContext>().UseSqlite(_connection).Options;
            using (var context = new HybridDbContext(options))
            {
                context.Database.EnsureCreated();
            }
            _db = new HybridDbInterface(options);
        }

        public void Dispose() => _connection.Dispose();
    }
}
