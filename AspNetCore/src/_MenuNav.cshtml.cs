/*
 * Renders the signed-in side menu by writing fixed markup in order and inserting per-link class
 * tokens and tag helper output between the pieces. ExecuteAsync does all the work. It checks the
 * request's principal, then asks UserManager for the account, its Administrator role and whether
 * it has a password, and those answers decide which sections appear. Each link's last class token
 * comes from a SideNavPages call given ViewContext. Three configuration links go through the
 * feature tag helper and the sign-out form through the form tag helpers. All of them reuse the
 * shared execution context, runner and string buffer in one fixed order: Begin, add helpers, set
 * attributes, run, render the body if untouched, Write, End.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Identity;
    using BravoTo.WebHost;
    using BravoTo.WebHost.Pages.Shared;
    #line hidden
    /// <summary>
    /// Side menu for signed-in users. Each checksum attribute pairs a file this page depends on
    /// with its SHA-256 hash. Because _ViewImports.cshtml is listed too, a change to the shared
    /// imports also counts as a change to this page.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"b8e6eaeb6cc04529b0d9f951d4a25b8829a00a097df480024d27804fc8a7774c", @"/Pages/Shared/_MenuNav.cshtml")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"0cdcc6c9aeae58cfe5a758dcb08c064f11044a7fbaff727da2fcb0a729cc5cb6", @"/Pages/_ViewImports.cshtml")]
    public class Pages_Shared__MenuNav : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// These attribute values never vary, so one static instance is shared by every render. The
        /// sign-out form gets class "rounded sidebar-toggle" as plain HTML. Attributes 1 and 2 are
        /// tag helper inputs pointing the form at the Logout page in the Identity area.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("rounded sidebar-toggle"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The value is held as a plain string rather than an HtmlString, which lets the (string)
        /// cast in ExecuteAsync succeed when this value is copied onto the form helper's Page
        /// property.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Account/Logout", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Read the same way as the attribute above and copied onto the form helper's Area
        /// property. The sign-out action URL is built from this area name together with the page
        /// path, so both must name the same Logout page.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-area", "Identity", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Context of the tag helper element currently being rendered. Begin replaces it and End
        /// hands back the enclosing one, so every Begin needs its End or later elements write into
        /// the wrong context.
        /// </summary>
        private Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = null;
        /// <summary>
        /// A single runner per page instance, shared by all four tag helper elements. RunAsync
        /// initialises and then processes every helper added to the context it is given.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Reassigned by each of the three feature elements. At any moment it only refers to the
        /// helper for the element currently being set up, whose Name is written just before that
        /// element runs.
        /// </summary>
        private global::Microsoft.FeatureManagement.Mvc.TagHelpers.FeatureTagHelper __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper;
        /// <summary>
        /// Scratch buffer reused for every tag helper attribute value. It is read right after
        /// EndWriteTagHelperAttribute and overwritten before the next attribute starts.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Set once, for the sign-out form only. Its Page, Area and RouteValues are filled in
        /// before the runner processes the form element.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// Runs on the same form element as the form helper. It needs no attributes of its own.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        /// <summary>
        /// Stays null until the scope manager property is first read. That happens only inside the
        /// authenticated branch of ExecuteAsync.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use and then kept. It binds tag helper bodies to
        /// StartTagHelperWritingScope and EndTagHelperWritingScope, so body output is buffered
        /// instead of going straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Lazy creation means an anonymous request, which never reaches a Begin call,
                // never allocates the scope manager. Later reads within the same page instance
                // return the stored object.
                if (__backed__tagHelperScopeManager == null)
                {
                    // The two delegates are the page's own buffer push and pop methods. The
                    // manager calls them around each element's body so that body output lands in
                    // the element's content instead of the response stream.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        #pragma warning disable 1998
        /// <summary>
        /// Writes the menu. The leading line break is written for every request. Everything else,
        /// including every user lookup, happens only for authenticated users, so an anonymous
        /// request gets nothing but that line break.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // BeginContext and EndContext bracket each write with its position and length in the
            // .cshtml source and whether it is literal text. They serve execution instrumentation
            // and do not change what is written.
            BeginContext(243, 2, true);
            WriteLiteral("\r\n");
            EndContext();
#nullable restore
#line 4 "/Pages/Shared/_MenuNav.cshtml"
 // This test covers everything down to the brace that closes the method, including all tag helper
 // blocks and every await on UserManager. That is why an anonymous request costs no user lookup.
 if (User.Identity.IsAuthenticated)
{
    // GetUserAsync returns null when the principal's user id matches no stored account. isAdmin
    // then stays false and IsInRoleAsync is never called.
    var user = await UserManager.GetUserAsync(User);
    // The user manager normalises the role name before comparing, so "Administrator" must match
    // the stored role under that normalisation.
    var isAdmin = user != null && await UserManager.IsInRoleAsync(user, "Administrator");

#line default
#line hidden
#nullable disable
            BeginContext(433, 853, true);
            // The id "sidebar" is what the close button's data-bs-target points at; renaming one
            // without the other leaves the button dismissing nothing. offcanvas-lg makes the menu
            // a slide-in panel below Bootstrap's lg breakpoint and an ordinary inline block from
            // lg up.
            WriteLiteral(@"    <div class=""offcanvas-lg offcanvas-start"" tabindex=""-1"" id=""sidebar"">
        <div class=""offcanvas-header border-bottom"">
            <h5 class=""offcanvas-title"">Menu</h5>
            <button class=""btn-close"" data-bs-dismiss=""offcanvas"" aria-label=""close"" data-bs-target=""#sidebar""></button>
        </div>
        <div class=""offcanvas-body"">
            <nav class=""w-100"">
                <ul class=""list-unstyled mb-0 pb-3 pb-md-2 pe-lg-2"">

                    <li class=""py-2"">
                        <strong class=""links-heading d-flex gap-2 w-100 align-items-center fw-semibold"">
                            <i class=""bi bi-house""></i> Home
                        </strong>
                        <ul class=""list-unstyled fw-normal pb-2 small"">
                            <li>
                                <a href=""/""");
            // Closes the instrumentation span for the literal above. The anchor tag is still open
            // here and receives its class attribute next.
            EndContext();
            // Every link's class attribute has three fixed tokens followed by one supplied by
            // SideNavPages for the current ViewContext. That last part is not a literal, so it is
            // HTML-encoded when written. Every entry below follows this pattern with its own
            // SideNavPages member.
            BeginWriteAttribute("class", "\r\n                                   class=\"", 1286, "\"", 1420, 4);
            // The first value has an empty prefix, so nothing precedes it. Each later value is
            // prefixed with one space. If SideNavPages returned "x", the link would get
            // class="d-inline-block rounded sidebar-link x".
            WriteAttributeValue("", 1330, "d-inline-block", 1330, 14, true);
            WriteAttributeValue(" ", 1344, "rounded", 1345, 8, true);
            WriteAttributeValue(" ", 1352, "sidebar-link", 1353, 13, true);
#nullable restore
#line 23 "/Pages/Shared/_MenuNav.cshtml"
// Same four-part class as every other link. The value is computed per render from the current
// ViewContext, so the same markup can carry a different last token on different pages.
WriteAttributeValue(" ", 1365, SideNavPages.Home_Dashboard_NavItemClass(ViewContext), 1366, 54, false);

#line default
#line hidden
#nullable disable
            // Writes the closing quote and ends attribute tracking. Every BeginWriteAttribute
            // needs this call before the next literal, or the following markup would be treated as
            // part of the attribute.
            EndWriteAttribute();
            BeginContext(1421, 218, true);
            // Each literal of this kind starts with the ">" that closes the anchor whose class was
            // just written. It stops inside the next anchor tag, so that tag's class attribute can
            // be written before its own ">".
            WriteLiteral(">\r\n                                    Dashboard\r\n                                </a>\r\n                            </li>\r\n                            <li>\r\n                                <a href=\"/Home/StatusMonitor\"");
            EndContext();
            // The final argument is the number of WriteAttributeValue calls that follow, four here
            // as for every link. The numeric offsets are source positions used only by
            // instrumentation, so editing the markup changes them but not the output.
            BeginWriteAttribute("class", "\r\n                                   class=\"", 1639, "\"", 1777, 4);
            WriteAttributeValue("", 1683, "d-inline-block", 1683, 14, true);
            WriteAttributeValue(" ", 1697, "rounded", 1698, 8, true);
            WriteAttributeValue(" ", 1705, "sidebar-link", 1706, 13, true);
#nullable restore
#line 28 "/Pages/Shared/_MenuNav.cshtml"
// Status Monitor link. Only the SideNavPages member and the offsets differ from the Dashboard
// pattern above.
WriteAttributeValue(" ", 1718, SideNavPages.Home_StatusMonitor_NavItemClass(ViewContext), 1719, 58, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(1778, 603, true);
            // A verbatim string, where doubled quotes stand for one quote and the embedded line
            // breaks are written as they stand. It closes the Home section and opens the
            // Configuration section up to the PBX anchor.
            WriteLiteral(@">
                                    Status Monitor
                                </a>
                            </li>
                        </ul>
                    </li>
                    <li class=""py-2"">
                        <strong class=""links-heading d-flex gap-2 w-100 align-items-center fw-semibold"">
                            <i class=""bi bi-gear""></i> Configuration
                        </strong>
                        <ul class=""list-unstyled fw-normal pb-2 small"">
                            <li>
                                <a href=""/Configuration/Pbx""");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 2381, "\"", 2518, 4);
            WriteAttributeValue("", 2425, "d-inline-block", 2425, 14, true);
            WriteAttributeValue(" ", 2439, "rounded", 2440, 8, true);
            WriteAttributeValue(" ", 2447, "sidebar-link", 2448, 13, true);
#nullable restore
#line 41 "/Pages/Shared/_MenuNav.cshtml"
// Configuration section, PBX entry. It follows the same class pattern and is shown to every
// authenticated user, with no feature or role check.
WriteAttributeValue(" ", 2460, SideNavPages.Configuration_Pbx_NavItemClass(ViewContext), 2461, 57, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(2519, 215, true);
            WriteLiteral(">\r\n                                    PBX\r\n                                </a>\r\n                            </li>\r\n                            <li>\r\n                                <a href=\"/Configuration/Devices\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 2734, "\"", 2875, 4);
            WriteAttributeValue("", 2778, "d-inline-block", 2778, 14, true);
            WriteAttributeValue(" ", 2792, "rounded", 2793, 8, true);
            WriteAttributeValue(" ", 2800, "sidebar-link", 2801, 13, true);
#nullable restore
#line 46 "/Pages/Shared/_MenuNav.cshtml"
// Devices entry, also ungated. The literal after it leaves the list open so the feature-gated
// items can be inserted as further list entries.
WriteAttributeValue(" ", 2813, SideNavPages.Configuration_Devices_NavItemClass(ViewContext), 2814, 61, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(2876, 149, true);
            WriteLiteral(">\r\n                                    Devices\r\n                                </a>\r\n                            </li>\r\n                            ");
            EndContext();
            // Passing false marks this span as tag helper output rather than literal text. The
            // span covers the whole feature element, including its body.
            BeginContext(3025, 534, false);
            // Feature element. Its body is rendered only while the feature named below is enabled
            // in feature management; otherwise the tag helper suppresses the whole list item.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("feature", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b8e6eaeb6cc04529b0d9f951d4a25b8829a00a097df480024d27804fc8a7774c11747", async() => {
                // This lambda is only stored by Begin and does not run here. Its writes go into
                // the buffer set up by the scope manager, not straight to the response.
                BeginContext(3074, 134, true);
                WriteLiteral("\r\n                                <li>\r\n                                    <a href=\"/Configuration/CollaborationTools/MicrosoftTeams\"");
                EndContext();
                BeginWriteAttribute("class", "\r\n                                       class=\"", 3208, "\"", 3379, 4);
                WriteAttributeValue("", 3256, "d-inline-block", 3256, 14, true);
                WriteAttributeValue(" ", 3270, "rounded", 3271, 8, true);
                WriteAttributeValue(" ", 3278, "sidebar-link", 3279, 13, true);
#nullable restore
#line 51 "/Pages/Shared/_MenuNav.cshtml"
WriteAttributeValue(" ", 3291, SideNavPages.Configuration_CollaborationTools_MicrosoftTeams_NavItemClass(ViewContext), 3292, 87, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginContext(3380, 169, true);
                WriteLiteral(">\r\n                                        Microsoft Teams\r\n                                    </a>\r\n                                </li>\r\n                            ");
                EndContext();
            }
            );
            // CreateTagHelper asks the page's tag helper factory for an instance. Add then
            // registers it with this element's context, so RunAsync will process it.
            __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper = CreateTagHelper<global::Microsoft.FeatureManagement.Mvc.TagHelpers.FeatureTagHelper>();
            // Only helpers added to the context are run. If this call were removed, the name below
            // would be set but no feature check would ever happen, and the body would render
            // unconditionally.
            __tagHelperExecutionContext.Add(__Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper);
            // Redirects writes into a temporary buffer, so the WriteLiteral below produces the
            // attribute's string value instead of response output.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 50 "/Pages/Shared/_MenuNav.cshtml"
                       // This is the flag that is checked. If no feature by this name is
                       // configured, it counts as disabled and the Microsoft Teams link stays
                       // hidden.
                       WriteLiteral("MicrosoftTeams");

#line default
#line hidden
#nullable disable
            // Pops the temporary buffer and returns its text. This value exists only until the
            // next element's attribute overwrites the shared field.
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Name is the property the feature helper evaluates when it runs. It must be set
            // before RunAsync or the helper would check no feature at all.
            __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper.Name = __tagHelperStringValueBuffer;
            // Records the name in the element's full attribute list without adding it to the
            // rendered attributes, so no name attribute appears in the HTML.
            __tagHelperExecutionContext.AddTagHelperAttribute("name", __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper.Name, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // The feature helper clears the output's tag name, so the feature element itself is
            // never rendered; only its body can appear. When the feature is off, it suppresses all
            // output, which also counts as modified content.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // The body runs only here, and only when no tag helper has changed the content. A
            // disabled feature suppresses output, so its link markup is never executed or written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the element's final output. For an enabled feature that is just the list item
            // produced by the body; for a disabled one it is nothing.
            Write(__tagHelperExecutionContext.Output);
            // Restores the enclosing context; this must follow every Begin.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Ends the non-literal span opened just before Begin.
            EndContext();
            BeginContext(3559, 30, true);
            // Whitespace between list entries. It is written whether or not the feature element
            // before it produced anything.
            WriteLiteral("\r\n                            ");
            EndContext();
            BeginContext(3589, 501, false);
            // Same feature gate, here for the WebRtc entry under the flag set below.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("feature", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b8e6eaeb6cc04529b0d9f951d4a25b8829a00a097df480024d27804fc8a7774c15014", async() => {
                BeginContext(3630, 126, true);
                // Body of the second gated entry. It is captured here and runs only if the runner
                // leaves the content untouched.
                WriteLiteral("\r\n                                <li>\r\n                                    <a href=\"/Configuration/Collaborationtools/WebRtc\"");
                EndContext();
                BeginWriteAttribute("class", "\r\n                                       class=\"", 3756, "\"", 3919, 4);
                WriteAttributeValue("", 3804, "d-inline-block", 3804, 14, true);
                WriteAttributeValue(" ", 3818, "rounded", 3819, 8, true);
                WriteAttributeValue(" ", 3826, "sidebar-link", 3827, 13, true);
#nullable restore
#line 55 "/Pages/Shared/_MenuNav.cshtml"
WriteAttributeValue(" ", 3839, SideNavPages.Configuration_CollaborationTools_WebRtc_NavItemClass(ViewContext), 3840, 79, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginContext(3920, 160, true);
                WriteLiteral(">\r\n                                        WebRTC\r\n                                    </a>\r\n                                </li>\r\n                            ");
                EndContext();
            }
            );
            // A new helper instance replaces the one from the previous element in the shared
            // field. The earlier element's context was already restored by End, so this one nests
            // directly under the page again.
            __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper = CreateTagHelper<global::Microsoft.FeatureManagement.Mvc.TagHelpers.FeatureTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 54 "/Pages/Shared/_MenuNav.cshtml"
                       // The flag checked for this element. A name that feature management does
                       // not know counts as disabled, which hides the entry.
                       WriteLiteral("WebRtc");

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper.Name = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("name", __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper.Name, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Same run-then-render order as the first feature element. The body lambda above
            // executes only after this call if the helper did not suppress output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Restores the outer context before the next feature element starts with its own
            // Begin.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            EndContext();
            BeginContext(4090, 30, true);
            WriteLiteral("\r\n                            ");
            EndContext();
            BeginContext(4120, 509, false);
            // Same feature gate, here for the WhatsApp entry under the flag set below.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("feature", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b8e6eaeb6cc04529b0d9f951d4a25b8829a00a097df480024d27804fc8a7774c18248", async() => {
                BeginContext(4163, 128, true);
                // Body of the third gated entry, captured the same way as the two before it.
                WriteLiteral("\r\n                                <li>\r\n                                    <a href=\"/Configuration/CollaborationTools/WhatsApp\"");
                EndContext();
                BeginWriteAttribute("class", "\r\n                                       class=\"", 4291, "\"", 4456, 4);
                WriteAttributeValue("", 4339, "d-inline-block", 4339, 14, true);
                WriteAttributeValue(" ", 4353, "rounded", 4354, 8, true);
                WriteAttributeValue(" ", 4361, "sidebar-link", 4362, 13, true);
#nullable restore
#line 59 "/Pages/Shared/_MenuNav.cshtml"
WriteAttributeValue(" ", 4374, SideNavPages.Configuration_CollaborationTools_WhatsApp_NavItemClass(ViewContext), 4375, 81, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginContext(4457, 162, true);
                WriteLiteral(">\r\n                                        WhatsApp\r\n                                    </a>\r\n                                </li>\r\n                            ");
                EndContext();
            }
            );
            __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper = CreateTagHelper<global::Microsoft.FeatureManagement.Mvc.TagHelpers.FeatureTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 58 "/Pages/Shared/_MenuNav.cshtml"
                       // The flag checked for the third gated entry. Like the others, a name that
                       // feature management does not know leaves the entry hidden.
                       WriteLiteral("WhatsApp");

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper.Name = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("name", __Microsoft_FeatureManagement_Mvc_TagHelpers_FeatureTagHelper.Name, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Runs the third feature check. The sequence from Begin to End matches the first
            // element step for step, and breaking that order in any one block would corrupt the
            // shared context for the rest of the page.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            EndContext();
            BeginContext(4629, 110, true);
            // Back to plain output. Connection Quality is always shown, whatever the outcome of
            // the three feature checks above.
            WriteLiteral("\r\n                            <li>\r\n                                <a href=\"/Configuration/ConnectionQuality\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 4739, "\"", 4890, 4);
            WriteAttributeValue("", 4783, "d-inline-block", 4783, 14, true);
            WriteAttributeValue(" ", 4797, "rounded", 4798, 8, true);
            WriteAttributeValue(" ", 4805, "sidebar-link", 4806, 13, true);
#nullable restore
#line 63 "/Pages/Shared/_MenuNav.cshtml"
// Connection Quality link, using the same class pattern.
WriteAttributeValue(" ", 4818, SideNavPages.Configuration_ConnectionQuality_NavItemClass(ViewContext), 4819, 71, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(4891, 233, true);
            WriteLiteral(@">
                                    Connection Quality
                                </a>
                            </li>
                            <li>
                                <a href=""/Configuration/Monitoring""");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 5124, "\"", 5268, 4);
            WriteAttributeValue("", 5168, "d-inline-block", 5168, 14, true);
            WriteAttributeValue(" ", 5182, "rounded", 5183, 8, true);
            WriteAttributeValue(" ", 5190, "sidebar-link", 5191, 13, true);
#nullable restore
#line 68 "/Pages/Shared/_MenuNav.cshtml"
// Monitoring link, using the same class pattern.
WriteAttributeValue(" ", 5203, SideNavPages.Configuration_Monitoring_NavItemClass(ViewContext), 5204, 64, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(5269, 223, true);
            WriteLiteral(">\r\n                                    Monitoring\r\n                                </a>\r\n                            </li>\r\n                            <li>\r\n                                <a href=\"/Configuration/Security\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 5492, "\"", 5634, 4);
            WriteAttributeValue("", 5536, "d-inline-block", 5536, 14, true);
            WriteAttributeValue(" ", 5550, "rounded", 5551, 8, true);
            WriteAttributeValue(" ", 5558, "sidebar-link", 5559, 13, true);
#nullable restore
#line 73 "/Pages/Shared/_MenuNav.cshtml"
// Security link, the last entry in Configuration. The literal that follows closes that section.
WriteAttributeValue(" ", 5571, SideNavPages.Configuration_Security_NavItemClass(ViewContext), 5572, 62, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(5635, 611, true);
            // Closes the Configuration list and opens the Administration section. Like Home and
            // Configuration, it is shown to every authenticated user.
            WriteLiteral(@">
                                    Security
                                </a>
                            </li>
                        </ul>
                    </li>
                    <li class=""py-2"">
                        <strong class=""links-heading d-flex gap-2 w-100 align-items-center fw-semibold"">
                            <i class=""bi bi-sliders""></i> Administration
                        </strong>
                        <ul class=""list-unstyled fw-normal pb-2 small"">
                            <li>
                                <a href=""/Administration/ImportExport""");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 6246, "\"", 6393, 4);
            WriteAttributeValue("", 6290, "d-inline-block", 6290, 14, true);
            WriteAttributeValue(" ", 6304, "rounded", 6305, 8, true);
            WriteAttributeValue(" ", 6312, "sidebar-link", 6313, 13, true);
#nullable restore
#line 88 "/Pages/Shared/_MenuNav.cshtml"
// Import / Export link. Entries in this section carry no role check; only the Login Management
// section further down depends on isAdmin.
WriteAttributeValue(" ", 6325, SideNavPages.Administration_ImportExport_NavItemClass(ViewContext), 6326, 67, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(6394, 230, true);
            WriteLiteral(">\r\n                                    Import / Export\r\n                                </a>\r\n                            </li>\r\n                            <li>\r\n                                <a href=\"/Administration/LogViewer\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 6624, "\"", 6768, 4);
            WriteAttributeValue("", 6668, "d-inline-block", 6668, 14, true);
            WriteAttributeValue(" ", 6682, "rounded", 6683, 8, true);
            WriteAttributeValue(" ", 6690, "sidebar-link", 6691, 13, true);
#nullable restore
#line 93 "/Pages/Shared/_MenuNav.cshtml"
// Log Viewer link, using the same class pattern.
WriteAttributeValue(" ", 6703, SideNavPages.Administration_LogViewer_NavItemClass(ViewContext), 6704, 64, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(6769, 226, true);
            WriteLiteral(">\r\n                                    Log Viewer\r\n                                </a>\r\n                            </li>\r\n                            <li>\r\n                                <a href=\"/Administration/PbxLogFile\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 6995, "\"", 7140, 4);
            WriteAttributeValue("", 7039, "d-inline-block", 7039, 14, true);
            WriteAttributeValue(" ", 7053, "rounded", 7054, 8, true);
            WriteAttributeValue(" ", 7061, "sidebar-link", 7062, 13, true);
#nullable restore
#line 98 "/Pages/Shared/_MenuNav.cshtml"
// PBX Logfile link, using the same class pattern.
WriteAttributeValue(" ", 7074, SideNavPages.Administration_PbxLogFile_NavItemClass(ViewContext), 7075, 65, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(7141, 235, true);
            WriteLiteral(">\r\n                                    PBX Logfile\r\n                                </a>\r\n                            </li>\r\n                            <li>\r\n                                <a href=\"/Administration/SetFactorySettings\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 7376, "\"", 7529, 4);
            WriteAttributeValue("", 7420, "d-inline-block", 7420, 14, true);
            WriteAttributeValue(" ", 7434, "rounded", 7435, 8, true);
            WriteAttributeValue(" ", 7442, "sidebar-link", 7443, 13, true);
#nullable restore
#line 103 "/Pages/Shared/_MenuNav.cshtml"
// Set Factory Settings link, the last Administration entry. The literal after it closes the
// Administration section completely, so the optional admin section starts as a new top-level item.
WriteAttributeValue(" ", 7455, SideNavPages.Administration_SetFactorySettings_NavItemClass(ViewContext), 7456, 73, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(7530, 192, true);
            WriteLiteral(">\r\n                                    Set Factory Settings\r\n                                </a>\r\n                            </li>\r\n                        </ul>\r\n                    </li>\r\n");
            EndContext();
#nullable restore
#line 108 "/Pages/Shared/_MenuNav.cshtml"
                     // The Login Management section appears only for users in the Administrator
                     // role. When shown, it sits between Administration and My Account.
                     if (isAdmin)
                    {

#line default
#line hidden
#nullable disable
            // Written only when isAdmin is true. If the account lookup returned null, isAdmin is
            // false and this whole section is skipped too.
            BeginContext(7780, 459, true);
            WriteLiteral(@"                        <li class=""py-2"">
                            <strong class=""links-heading d-flex gap-2 w-100 align-items-center fw-semibold"">
                                <i class=""bi bi-shield-lock""></i> Login Management
                            </strong>
                            <ul class=""list-unstyled fw-normal pb-2 small"">
                                <li>
                                    <a href=""/LoginManagement/Users""");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                       class=\"", 8239, "\"", 8384, 4);
            WriteAttributeValue("", 8287, "d-inline-block", 8287, 14, true);
            WriteAttributeValue(" ", 8301, "rounded", 8302, 8, true);
            WriteAttributeValue(" ", 8309, "sidebar-link", 8310, 13, true);
#nullable restore
#line 112 "/Pages/Shared/_MenuNav.cshtml"
// Users link inside the admin-only section. Its class pattern is the same, with a deeper prefix
// indentation.
WriteAttributeValue(" ", 8322, SideNavPages.LoginManagement_Users_NavItemClass(ViewContext), 8323, 61, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(8385, 244, true);
            WriteLiteral(">\r\n                                        Users\r\n                                    </a>\r\n                                </li>\r\n                                <li>\r\n                                    <a href=\"/LoginManagement/ExternalAuth\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                       class=\"", 8629, "\"", 8781, 4);
            WriteAttributeValue("", 8677, "d-inline-block", 8677, 14, true);
            WriteAttributeValue(" ", 8691, "rounded", 8692, 8, true);
            WriteAttributeValue(" ", 8699, "sidebar-link", 8700, 13, true);
#nullable restore
#line 117 "/Pages/Shared/_MenuNav.cshtml"
// External Authentication link. The literal after it closes the admin-only section before the
// branch ends.
WriteAttributeValue(" ", 8712, SideNavPages.LoginManagement_ExternalAuth_NavItemClass(ViewContext), 8713, 68, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(8782, 215, true);
            WriteLiteral(">\r\n                                        External Authentication\r\n                                    </a>\r\n                                </li>\r\n                            </ul>\r\n                        </li>\r\n");
            EndContext();
#nullable restore
#line 122 "/Pages/Shared/_MenuNav.cshtml"
                    }

#line default
#line hidden
#nullable disable
            BeginContext(9020, 322, true);
            // The My Account section is opened for every authenticated user. Its list can end up
            // holding only the two-factor link when the Password entry is skipped.
            WriteLiteral(@"                    <li class=""pt-2"">
                        <strong class=""links-heading d-flex gap-2 w-100 align-items-center fw-semibold"">
                            <i class=""bi bi-person""></i> My Account
                        </strong>
                        <ul class=""list-unstyled fw-normal pb-2 small"">
");
            EndContext();
#nullable restore
#line 129 "/Pages/Shared/_MenuNav.cshtml"
                             // HasPasswordAsync is true only for accounts that hold a local
                             // password hash. Users who sign in solely through an external login
                             // therefore do not get the Password link.
                             if (user != null && await UserManager.HasPasswordAsync(user))
                            {

#line default
#line hidden
#nullable disable
            BeginContext(10157, 109, true);
            // Written only after both checks above pass. A null user skips the HasPasswordAsync
            // call entirely because of the short-circuiting &&.
            WriteLiteral("                                    <li>\r\n                                        <a href=\"/Account/Password\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                           class=\"", 10266, "\"", 10410, 4);
            WriteAttributeValue("", 10318, "d-inline-block", 10318, 14, true);
            WriteAttributeValue(" ", 10332, "rounded", 10333, 8, true);
            WriteAttributeValue(" ", 10340, "sidebar-link", 10341, 13, true);
#nullable restore
#line 132 "/Pages/Shared/_MenuNav.cshtml"
// Password link, using the same class pattern.
WriteAttributeValue(" ", 10353, SideNavPages.Account_Password_NavItemClass(ViewContext), 10354, 56, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(10411, 146, true);
            WriteLiteral(">\r\n                                            Password\r\n                                        </a>\r\n                                    </li>\r\n");
            EndContext();
#nullable restore
#line 135 "/Pages/Shared/_MenuNav.cshtml"
                            }

#line default
#line hidden
#nullable disable
            BeginContext(10623, 108, true);
            // Two-factor Authentication sits outside any user check. It is written even when
            // GetUserAsync returned null.
            WriteLiteral("                            <li>\r\n                                <a href=\"/Account/TwoFactorAuthentication\"");
            EndContext();
            BeginWriteAttribute("class", "\r\n                                   class=\"", 10731, "\"", 10882, 4);
            WriteAttributeValue("", 10775, "d-inline-block", 10775, 14, true);
            WriteAttributeValue(" ", 10789, "rounded", 10790, 8, true);
            WriteAttributeValue(" ", 10797, "sidebar-link", 10798, 13, true);
#nullable restore
#line 137 "/Pages/Shared/_MenuNav.cshtml"
WriteAttributeValue(" ", 10810, SideNavPages.Account_TwoFactorAuthentication_NavItemClass(ViewContext), 10811, 71, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(10883, 321, true);
            // Closes My Account and starts the final item, a horizontal rule followed by the About
            // link.
            WriteLiteral(@">
                                    Two-factor Authentication
                                </a>
                            </li>
                        </ul>
                    </li>
                    <li class=""py-2"">
                        <hr class=""w-75"" />
                        <a href=""/About""");
            EndContext();
            BeginWriteAttribute("class", "\r\n                           class=\"", 11204, "\"", 11321, 4);
            WriteAttributeValue("", 11240, "d-inline-block", 11240, 14, true);
            WriteAttributeValue(" ", 11254, "rounded", 11255, 8, true);
            WriteAttributeValue(" ", 11262, "sidebar-link", 11263, 13, true);
#nullable restore
#line 145 "/Pages/Shared/_MenuNav.cshtml"
// About link. Its class attribute follows the same pattern with a shallower prefix indentation.
WriteAttributeValue(" ", 11275, SideNavPages.About_NavItemClass(ViewContext), 11276, 45, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginContext(11322, 287, true);
            // The About link's content is an icon and a span rather than bare text. The literal
            // then opens the small list item that holds the sign-out form.
            WriteLiteral(@">

                            <span class=""small""><i class=""bi bi-info-circle mx-2""></i>About</span>
                        </a>
                    </li>

                    <li class=""small"">
                        <span class=""d-inline-block"">
                            ");
            EndContext();
            // Non-literal span covering the whole sign-out form element.
            BeginContext(11609, 451, false);
            // Sign-out form. The form tag helper builds its action from asp-page /Account/Logout,
            // asp-area Identity and the returnUrl route value set below. The button inside submits
            // it.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b8e6eaeb6cc04529b0d9f951d4a25b8829a00a097df480024d27804fc8a7774c38153", async() => {
                // The form body holds a single submit button, captured for later rendering like
                // the feature bodies. Its id is fixed, so only one copy of this menu can appear
                // per page without repeating the id.
                BeginContext(11754, 299, true);
                WriteLiteral("\r\n                                <button id=\"plain-btn\" type=\"submit\" class=\"small rounded\">\r\n                                    <i class=\"bi bi-box-arrow-left mx-1 rounded\"></i>\r\n                                    Sign Out\r\n                                </button>\r\n                            ");
                EndContext();
            }
            );
            // Both form helpers are added to the same element. The runner processes them together
            // on this one form.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // Writes content that other tag helpers queue for the end of a form, just before its
            // closing tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Plain HTML attributes are added to both the full attribute list and the rendered
            // attributes, so the class reaches the output unchanged and the form helper never
            // reads it.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Page and Area are set on the helper so it can build the action, and also recorded as
            // attributes of the element.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Page = (string)__tagHelperAttribute_1.Value;
            // Unlike the class above, this attribute only goes into the full attribute list, so
            // asp-page is consumed by the helper and never appears in the HTML.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Area = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // asp-route-returnUrl writes into the RouteValues dictionary, so the dictionary must
            // exist before the indexer assignment below. A null dictionary ends rendering with
            // this exception.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-returnUrl", "Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper", "RouteValues"));
            }
            // Captures the returnUrl value into the temporary buffer, the same way the feature
            // names were captured.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 149 "/Pages/Shared/_MenuNav.cshtml"
                                                   // The returnUrl handed to the Logout page is the URL
                                                   // produced for the /Index page.
                                                   WriteLiteral(Url.Page("/Index", new { returnUrl = "" }));

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Stores the captured text under the route key returnUrl. When the helper runs, it
            // becomes part of the generated action URL as a route or query value.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues["returnUrl"] = __tagHelperStringValueBuffer;
            // Recorded for the element's attribute list only, so asp-route-returnUrl is not
            // rendered either.
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-returnUrl", __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues["returnUrl"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Processing happens here. The form helper turns Page, Area and RouteValues into the
            // form's action, and only then is the body considered for rendering.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Last End in the method. It brings the context back to the page level after the only
            // non-feature tag helper element.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            EndContext();
            BeginContext(12060, 133, true);
            // Closes every element opened by the first large literal, from the sidebar div down to
            // the list. It must stay paired with that markup because both are written only inside
            // the authenticated branch.
            WriteLiteral("\r\n                        </span>\r\n                    </li>\r\n                </ul>\r\n            </nav>\r\n        </div>\r\n    </div>\r\n");
            EndContext();
#nullable restore
#line 161 "/Pages/Shared/_MenuNav.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view engine sets these properties before ExecuteAsync runs. UserManager must be
        /// registered for IdentityUser; with any other user type the service cannot be resolved and
        /// this page fails to activate.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Identity.UserManager<global::Microsoft.AspNetCore.Identity.IdentityUser> UserManager { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Used by the sign-out form to build the returnUrl. Url.Page resolves /Index against the
        /// current request's routing.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
