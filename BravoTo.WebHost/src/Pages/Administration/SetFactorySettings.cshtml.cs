/*
 * Resets the server configuration by loading a newly constructed Config with its default values
 * through the configuration service. The call is the same LoadConfig used by the import page,
 * except that the first flag is false instead of true. After the reset the handler redirects, so
 * the TempData status message appears on the next GET.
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
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Administration
{
    [Authorize]
    public class SetFactorySettingsModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Administration", Path = "/Administration" },
            new BreadCrumbInfo() { DisplayName = "Set Factory Settings"}
        };

        public SetFactorySettingsModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        [TempData]
        public string StatusMessage { get; set; }

        public void OnGet()
        {
        }

        public async Task<IActionResult> OnPostAsync()
        {
            
            // Nothing is read from the request. Posting the form is enough to replace the current
            // configuration with the default one.
            await _collaborationServerConfig.LoadConfig(new Module.Configuration.Models.Config(), false, true, false);

            StatusMessage = "Configuration successfully reseted.";
            return RedirectToPage();
        }
    }
}
