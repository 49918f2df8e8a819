/*
 * Shows the About page to signed-in users, with version data from the injected IAppVersionService
 * and the lines of a LICENSE file. OnGet reads that file from the folder that holds the executing
 * assembly.
 */
using System;
using System.IO;
using System.Reflection;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BravoTo.WebHost.Pages
{
    [Authorize]
    public class AboutModel : PageModel
    {
        private readonly IHostingEnvironment _hostingEnvironment;
        public IAppVersionService AppVersionService { get; }

        /// <summary>
        /// Starts as an empty array, so the view always has a non-null array even when OnGet cannot
        /// read the file.
        /// </summary>
        public string[] LicenseFile { get;  set; } = Array.Empty<string>();

        public BreadCrumbInfo[] BreadCrumbInfos = new[]
        {
            new BreadCrumbInfo
            {
                DisplayName = "About"
            }
        };

        public AboutModel(IAppVersionService appVersionService, IHostingEnvironment hostingEnvironment)
        {
            AppVersionService = appVersionService;
            _hostingEnvironment = hostingEnvironment;
        }

        public void OnGet()
        {
            try
            {
                // The path depends on where the running assembly sits on disk, not on the hosting
                // environment's content root.
                var licenseFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LICENSE");
                // A missing or unreadable file throws, the empty catch discards the exception, and
                // LicenseFile keeps its earlier value.
                LicenseFile = System.IO.File.ReadAllLines(licenseFilePath);
            }
            catch
            {
            }
        }
    }
}
