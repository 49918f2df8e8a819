/*
 * Shows the PBX message recorder kept by the configuration service and lets the user start it,
 * stop it, or download what it has captured as a text file. Every handler calls Update, so LogFile
 * and IsRecording reflect the service state after the action. Start and Stop re-render the page
 * directly instead of redirecting.
 */
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Serilog;
using System;
using System.IO;
using System.Text;

namespace BravoTo.WebHost.Pages.Administration
{
    [Authorize]
    public class PbxLogFileModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly ILogger _logger;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Administration", Path = "/Administration" },
            new BreadCrumbInfo(){ DisplayName = "PBX Log File"}
        };
        public PbxLogFileModel(ICollaborationServerConfiguration collaborationServerConfig, ILogger logger)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _logger = logger;
        }

        public PbxLogFile LogFile { get; set; } = new PbxLogFile();

        public bool IsRecording { get; set; }

        [TempData]
        public string StatusMessage { get; set; }


        public void OnGet()
        {
            Update();
        }

        public IActionResult OnPostStart()
        {
            _collaborationServerConfig.StartPbxRecorder();

            Update();
            return Page();
        }

        public IActionResult OnPostStop()
        {
            _collaborationServerConfig.StopPbxRecorder();

            Update();
            return Page();
        }

        public IActionResult OnPostDownload()
        {
            Update();

            // Messages are joined with no separator, so any line breaks must already be part of
            // each message.
            string logTxt = String.Join("", LogFile.Messages);

            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(logTxt));

            // The time uses hyphens rather than colons, which keeps the result usable as a file
            // name. The name reads "MCS-PBX-Log - ", then the date and time, then ".txt".
            string recDateTimeStr = LogFile.RecordingStart.ToString("yyyy-MM-dd HH-mm-ss");
            string fileName = "MCS-PBX-Log - " + recDateTimeStr + ".txt";
            return File(stream, " text/plain", fileName);
        }


        /// <summary>
        /// Pulls a fresh snapshot from the service. It runs after StartPbxRecorder or
        /// StopPbxRecorder, so the returned state includes that change.
        /// </summary>
        private void Update()
        {
            LogFile = _collaborationServerConfig.GetPbxLogFile();
            IsRecording = _collaborationServerConfig.IsPbxRecorderRunning();
        }
    }
}
