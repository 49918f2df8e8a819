using Microsoft.AspNetCore.Hosting;

namespace BravoTo.WebHost.Areas.Identity
{
    /// <summary>
    /// IHostingStartup allows adding hosting startup configurations in
    /// a stand-alone assembly. Example: using marker pattern in a library
    /// that is referenced by the web application you prefer to isolate
    /// the optional configuration in a separate project instead of the 
    /// the main web application, thus allowing to
    /// * keep the web app less brittle to changes in your library
    /// * implement clean layering by having the asp dependency outside 
    /// of the library 
    /// * optionality: hosting startup can be easily turned off/on by 
    /// providing this attribute and an entry in the 
    /// ASPNETCORE_HOSTINGSTARTUPASSEMBLIES environment variable
    /// explicitly
    /// </summary>
    public class IdentityHostingStartup : IHostingStartup
    {
        /// <summary>
        /// Registers nothing, so turning this startup on leaves the host configuration unchanged.
        /// </summary>
        public void Configure(IWebHostBuilder builder)
        {
        }
    }
}
