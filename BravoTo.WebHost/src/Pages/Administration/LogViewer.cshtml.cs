/*
 * Razor page that lists the log files and shows or downloads one of them. OnGet always loads the
 * file list and adds one filtered page of a file when FileName is set. OnGetDownload returns the
 * whole file formatted as UTF-8 plain text. FileName, PageIndex and Filters are bound from the
 * query string on GET requests.
 */
using System;
using System.IO;
using System.Text;
using BravoTo.WebHost.Logging;
using BravoTo.WebHost.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BravoTo.WebHost.Pages.Administration
{
    /// <summary>
    /// Lists the log files of ./logs and shows one of them page by page through LogFileAccess.
    /// </summary>
    [Authorize]
    public class LogViewerModel : PageModel
    {
        /// <summary>
        /// The last breadcrumb has no Path, so it is shown as the current page.
        /// </summary>
        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Administration", Path = "/Administration" },
            new BreadCrumbInfo(){ DisplayName = "Log Viewer"}
        };

        public IEnumerable<LogFileOverview> LogFiles { get; set; } = Enumerable.Empty<LogFileOverview>();

        public LogFile LogFile { get; set; }

        [BindProperty(SupportsGet = true)]
        public string FileName { get; set; }

        [BindProperty(SupportsGet = true)]
        public int PageIndex { get; set; }

        /// <summary>
        /// This starts as a new LogFilters, so a request without filter values includes every
        /// context.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public LogFilters Filters { get; set; } = new LogFilters();

        public void OnGet()
        {
            LogFiles = LogFileAccess.GetLogFiles();

            if (!string.IsNullOrEmpty(FileName))
            {
                LogFile = LogFileAccess.GetLogFile(FileName, Filters, DateTime.Now, PageIndex);
            }
        }

        /// <summary>
        /// This is the Razor Pages handler for requests with handler=Download.
        /// </summary>
        public IActionResult OnGetDownload()
        {
            string logText = LogFileAccess.GetFormattedLogMessages(FileName);

            // The file name keeps its stem and gets a .txt extension, so server.log downloads as
            // server.txt.
            return File(Encoding.UTF8.GetBytes(logText), "text/plain", Path.GetFileNameWithoutExtension(FileName) + ".txt");
        }
    }
}
