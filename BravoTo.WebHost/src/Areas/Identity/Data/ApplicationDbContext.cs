/*
 * Maps ASP.NET Core Identity users to a database through Entity Framework Core, and gives
 * design-time tools such as migrations a factory that builds the same context without the running
 * host, reading configuration itself and connecting to SQL Server with the DefaultConnection
 * string.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace BravoTo.WebHost.Areas.Identity.Data
{
  public class ApplicationDbContext : IdentityDbContext<IdentityUser>
  {
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
      base.OnModelCreating(builder);
    }
  }

  public class ApplicationDbContextFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
  {
    public ApplicationDbContext CreateDbContext(string[] args)
    {
      // If ASPNETCORE_ENVIRONMENT is unset, env is null and the file name becomes
      // appsettings..json, which is optional and so is just skipped.
      var env = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"); ;
      // Later sources override earlier ones, so environment variables win over both JSON files.
      IConfigurationRoot configuration = new ConfigurationBuilder()
          .SetBasePath(Directory.GetCurrentDirectory())
          .AddJsonFile("appsettings.json", false, true)
          .AddJsonFile("appsettings." + env + ".json", optional: true)
          .AddEnvironmentVariables()
          .Build();

      var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
      var connectionString = configuration.GetConnectionString("DefaultConnection");

      optionsBuilder.UseSqlServer(connectionString);
      return new ApplicationDbContext(optionsBuilder.Options);
    }
  }
}
