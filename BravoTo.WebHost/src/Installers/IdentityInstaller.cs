/*
 * Sets up the identity database, the password, user and lockout rules, Identity with roles, the
 * login cookie and the services that prepare the database on first run. The database provider is
 * picked from the connection strings. The password rules share their constants with
 * PasswordRequirementsAttribute.
 */
using BravoTo.WebHost.Areas.Identity.Data;
using BravoTo.WebHost.Identity;
using BravoTo.WebHost.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace BravoTo.WebHost.Installers
{
    public class IdentityInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            var sqlConnectionStr = configuration.GetConnectionString("SqlConnection");
            var sqliteConnectionStr = configuration.GetConnectionString("SqliteConnection");

            services.AddDbContext<ApplicationDbContext>(options =>
            {
                // A non-empty SqlConnection always wins. SQLite is used only when it is missing or
                // empty, even if both strings are set.
                if (!string.IsNullOrEmpty(sqlConnectionStr))
                {
                    options.UseSqlServer(sqlConnectionStr);
                }
                else
                {
                    options.UseSqlite(sqliteConnectionStr);
                }
            });

            services.Configure<IdentityOptions>(options =>
            {
                options.Password.RequireDigit = true;
                options.Password.RequireLowercase = true;
                options.Password.RequireNonAlphanumeric = true;
                options.Password.RequireUppercase = true;
                // These come from the same PasswordRules constants that
                // PasswordRequirementsAttribute checks, so form validation and Identity's own
                // password validators agree.
                options.Password.RequiredLength = PasswordRules.RequiredLength;
                options.Password.RequiredUniqueChars = PasswordRules.RequiredUniqueChars;
                /// The list of allowed characters in the userName property. In addition to the characters specified in this property
                /// the upper and lower case latin letters are also considered valid.
                options.User.AllowedUserNameCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._@+/ ";

                // With this off, several accounts may share one email address.
                options.User.RequireUniqueEmail = false;

                // A locked-out user waits 15 minutes. The number of failed attempts that triggers
                // a lockout keeps the Identity default.
                options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            });

            // With email and phone confirmation off, new accounts can sign in at once. AddRoles
            // provides the role store behind IsInRoleAsync checks such as those in
            // UserAccessCheck.
            services.AddDefaultIdentity<IdentityUser>(options => { options.SignIn.RequireConfirmedEmail = false; options.SignIn.RequireConfirmedPhoneNumber = false; })
                .AddRoles<IdentityRole>()
                .AddEntityFrameworkStores<ApplicationDbContext>()
                .AddDefaultTokenProviders();

            services.ConfigureApplicationCookie(options =>
            {
                options.Cookie.Name = ".AspNetCore.Identity.Application";
                // With sliding expiration, a request made after half the 30 minutes renews the
                // cookie, so only inactivity logs the user out.
                options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
                options.SlidingExpiration = true;

                // Configure the Authorize area route paths
                options.LoginPath = "/Identity/Account/Login";
            });

            // The initialiser is scoped, so it has to be resolved from a service scope, not from
            // the root provider.
            services.AddScoped<ApplicationDbContextInitialiser>();
            services.AddSingleton<FirstRunSetupService>();
        }
    }
}
