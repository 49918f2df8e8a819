/*
 * Maps five TH_* tables for Entity Framework Core. The string constructor makes OnConfiguring
 * target SQL Server with that connection string, while the options constructor leaves the provider
 * to the supplied options. OnModelCreating sets the table names and keys, the relations to the
 * caller, and the row-version and generated columns.
 */
using BravoTo.Module.HybridDatabaseAccess.Models;
using Microsoft.EntityFrameworkCore;

namespace BravoTo.Module.HybridDatabaseAccess;

/// <summary>
/// The hybrid device's SQL Server database (TH_* tables). Only the tables the code reads are mapped.
/// </summary>
public class HybridDbContext : DbContext
{
    private readonly string _connectionString;

    public HybridDbContext(string connectionString)
    {
        _connectionString = connectionString;
    }

    public HybridDbContext(DbContextOptions<HybridDbContext> options)
        : base(options)
    {
    }

    public virtual DbSet<ThCaller> ThCaller { get; set; }
    public virtual DbSet<ThCity> ThCity { get; set; }
    public virtual DbSet<ThMessage> ThMessage { get; set; }
    public virtual DbSet<ThPhoneNumber> ThPhoneNumber { get; set; }
    public virtual DbSet<ThWebRtc> ThWebRtc { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // With the options constructor the builder is already configured, so the connection
        // string, which is null on that path, is never read.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlServer(_connectionString);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ThCaller>(entity =>
        {
            entity.HasKey(e => e.CallerId);
            entity.ToTable("TH_Caller");
            // A row version acts as a concurrency token: EF adds it to the WHERE clause of updates
            // and deletes, and throws DbUpdateConcurrencyException if the row changed after it was
            // read.
            entity.Property(e => e.SsmaTimeStamp).HasColumnName("SSMA_TimeStamp").IsRowVersion();
        });

        modelBuilder.Entity<ThCity>(entity =>
        {
            entity.HasKey(e => e.CityId);
            entity.ToTable("TH_City");
        });

        modelBuilder.Entity<ThMessage>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.ToTable("TH_Message");
            // Each message refers to one caller through CallerId, and the caller's ThMessages
            // collection holds its messages; ThPhoneNumber below follows the same pattern.
            entity.HasOne(e => e.Caller)
                .WithMany(c => c.ThMessages)
                .HasForeignKey(e => e.CallerId);
        });

        modelBuilder.Entity<ThPhoneNumber>(entity =>
        {
            entity.HasKey(e => e.PhoneNumberId);
            entity.ToTable("TH_PhoneNumber");
            entity.HasOne(e => e.Caller)
                .WithMany(c => c.ThPhoneNumber)
                .HasForeignKey(e => e.CallerId);
        });

        modelBuilder.Entity<ThWebRtc>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.ToTable("TH_WebRTC");
            // The database supplies Id on insert, so new rows are added without setting it.
            entity.Property(e => e.Id).ValueGeneratedOnAdd();
        });
    }
}
