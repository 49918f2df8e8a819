/*
 * Razor page model for the access-denied page; its OnGet does nothing.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BravoTo.WebHost.Areas.Identity.Pages.Account
{
    public class AccessDeniedModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
