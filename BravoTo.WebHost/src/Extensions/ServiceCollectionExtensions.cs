using System.IO;
using BravoTo.Module.Configuration.File;
using BravoTo.WebHost.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BravoTo.WebHost.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Binds T to the section and registers an IWritableOptions&lt;T&gt; that writes the section back
        /// into the given file of the content root. A missing file is created as {"Section":{}}.
        /// </summary>
        public static void ConfigureWritable<T>(this IServiceCollection services, IConfigurationSection section, string file) where T : class, new()
        {
            services.Configure<T>(section);
            services.AddTransient<IWritableOptions<T>>(provider =>
            {
                var environment = provider.GetRequiredService<IHostingEnvironment>();
                var options = provider.GetRequiredService<IOptionsMonitor<T>>();

                string path = Path.Combine(environment.ContentRootPath, file);
                lock (Module.Common.Helpers.AtomicFile.FileLock)
                {
                    if (!File.Exists(path))
                        File.WriteAllText(path, $"{{\"{section.Key}\":{{}}}}");
                }

                return new McsConfigWritableOptions<T>(environment, options, section.Key, file);
            });
        }
    }
}
