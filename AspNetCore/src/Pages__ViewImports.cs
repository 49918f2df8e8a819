/*
 * Brings identity, Azure AD UI, feature management, localization, HTTP, HTML encoding and the
 * application's module namespaces into scope for Razor pages under /Pages, through a RazorPage
 * class tied to /Pages/_ViewImports.cshtml. Each #line directive points its using back to the
 * matching line of that file, so diagnostics report there rather than here. The class holds no
 * state and renders no output. Warning 1591, for public members without XML documentation, is
 * silenced for the whole file and restored at its end.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
#nullable restore
#line 1 "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Authentication.AzureAD.UI;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Pages/_ViewImports.cshtml"
using Microsoft.FeatureManagement.AspNetCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Pages/_ViewImports.cshtml"
using BravoTo.Module.Configuration;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Pages/_ViewImports.cshtml"
using BravoTo.WebHost;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Pages/_ViewImports.cshtml"
using BravoTo.WebHost.Pages.Shared;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/Pages/_ViewImports.cshtml"
using Microsoft.FeatureManagement;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "/Pages/_ViewImports.cshtml"
using Microsoft.Extensions.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "/Pages/_ViewImports.cshtml"
using System.Text.Encodings.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Html;

#line default
#line hidden
#nullable disable
#nullable restore
#line 19 "/Pages/_ViewImports.cshtml"
using BravoTo.Module.Core;

#line default
#line hidden
#nullable disable
#nullable restore
#line 20 "/Pages/_ViewImports.cshtml"
using BravoTo.Module.Domain;

#line default
#line hidden
#nullable disable
#nullable restore
#line 21 "/Pages/_ViewImports.cshtml"
using BravoTo.Module.GraphApiInterface;

#line default
#line hidden
#nullable disable
#nullable restore
#line 22 "/Pages/_ViewImports.cshtml"
using BravoTo.Module.HybridDatabaseAccess;

#line default
#line hidden
#nullable disable
#nullable restore
#line 23 "/Pages/_ViewImports.cshtml"
using BravoTo.Module.PelvoNia;

#line default
#line hidden
#nullable disable
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::Microsoft.AspNetCore.Razor.Hosting;
    using System.Threading.Tasks;
    using System.Text.Encodings.Web;
    #line hidden
    /// <summary>
    /// Records the SHA-256 checksum of /Pages/_ViewImports.cshtml, which lets the Razor hosting
    /// layer match this class to that exact source text; editing the file's contents changes the
    /// checksum.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"0cdcc6c9aeae58cfe5a758dcb08c064f11044a7fbaff727da2fcb0a729cc5cb6", @"/Pages/_ViewImports.cshtml")]
    public class Pages__ViewImports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The body is empty, so executing this page writes nothing to the response. Warning 1998
        /// is disabled around it because an async method with no await would otherwise warn.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
