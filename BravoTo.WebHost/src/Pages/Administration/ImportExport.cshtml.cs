/*
 * Lets an administrator upload a JSON configuration file that replaces the server configuration,
 * or download the current configuration as JSON. Import reads the uploaded file into a string,
 * deserializes it into a Config with Newtonsoft.Json and hands it to the shared configuration
 * service. Export asks the same service for its config and streams the serialized text back as a
 * file. A successful import redirects, so the TempData status message appears on the following
 * GET.
 */
using BravoTo.Module.Configuration.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using Serilog;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Administration
{
    [Authorize]
    public class ImportExportModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly ILogger _logger;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Administration", Path = "/Administration" },
            new BreadCrumbInfo() { DisplayName = "Import / Export"}
        };

        public ImportExportModel(ICollaborationServerConfiguration collaborationServerConfig, ILogger logger)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _logger = logger;
        }

        [TempData]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Bound on POST only, so OnGet creates an empty instance for the form to render against.
        /// </summary>
        [BindProperty]
        public InputModel Input { get; set; }

        public class InputModel
        {
            public IFormFile ConfigFile { get; set; }
        }

        public void OnGet()
        {
            Input = new InputModel();
        }

        public async Task<IActionResult> OnPostImportAsync()
        {
            // When no file is chosen, the error is attached to the ConfigFile key and the page is
            // re-rendered without touching the configuration.
            if (Input.ConfigFile == null)
            {
                ModelState.AddModelError("ConfigFile", "No Configuration File provided.");
                return Page();
            }

            Config config = null;
            try
            {
                string jsonStr = "";
                using (StreamReader reader = new StreamReader(Input.ConfigFile.OpenReadStream()))
                {
                    jsonStr = await reader.ReadToEndAsync();
                }
                config = JsonConvert.DeserializeObject<Config>(jsonStr);
            }
            catch (System.Exception e)
            {
                // Read and JSON parse failures both end up here. The exception message is shown
                // next to the file field, and the current configuration is left as it was.
                _logger.Warning(e, "Import config file");

                ModelState.AddModelError("ConfigFile", e.Message);
                return Page();
            }

            // This call is outside the try block, so a failure while applying the parsed config is
            // not caught by the handler above.
            await _collaborationServerConfig.LoadConfig(config, true, true, false);

            StatusMessage = "Configuration file uploaded.";
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostExportAsync()
        {
            Config config = await _collaborationServerConfig.GetConfigFromConfigBase();
            string jsonString = JsonConvert.SerializeObject(config);

            // The serialized JSON is encoded as UTF-8 bytes and served from memory; nothing is
            // written to disk.
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));

            string contentType = "application/json";
            string fileName = "BravoToConfig.json";
            return File(stream, contentType, fileName);
        }
    }
}
