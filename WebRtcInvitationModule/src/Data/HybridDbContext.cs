using Microsoft.EntityFrameworkCore;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Data;

/// <summary>
/// The hybrid device's database of one studio; only its table TH_WebRTC is used here.
/// </summary>
public class HybridDbContext : DbContext
{
    public HybridDbContext(DbContextOptions<HybridDbContext> options)
        : base(options)
    {
    }

    public DbSet<ThWebRtc> ThWebRtc { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ThWebRtc>(entity =>
        {
            entity.ToTable("TH_WebRTC");
            entity.HasKey(e => e.Id);
        });
    }
}
