/*
 * Computes CSS class names and aria-expanded values for the shared side navigation from the page
 * being rendered. Every public helper takes the ViewContext and resolves the current page key
 * through GetActivePage, which prefers a string in ViewData["ActivePage"] and otherwise uses the
 * file name from the action's display name. Item helpers compare that key with one of the key
 * constants. Section helpers test it against a section prefix and turn the result into a container
 * class, a toggle-button class and an aria-expanded flag. Nothing is cached, so each call reads
 * the ViewContext again.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.IO;

namespace BravoTo.WebHost.Pages.Shared
{
    public static class SideNavPages
    {
        /// <summary>
        /// Each key equals its own property name. Pages store one of these in
        /// ViewData["ActivePage"], and the prefix tests further down use the leading part of the
        /// key to decide which sections start open.
        /// </summary>
        public static string Home_Dashboard => "Home_Dashboard";
        public static string Home_StatusMonitor => "Home_StatusMonitor";

        public static string Configuration_Pbx => "Configuration_Pbx";
        public static string Configuration_Security => "Configuration_Security";
        public static string Configuration_Monitoring => "Configuration_Monitoring";
        public static string Configuration_ConnectionQuality => "Configuration_ConnectionQuality";
        public static string Configuration_Devices => "Configuration_Devices";
        public static string Configuration_CollaborationTools_MicrosoftTeams => "Configuration_CollaborationTools_MicrosoftTeams";
        public static string Configuration_CollaborationTools_WebRtc => "Configuration_CollaborationTools_WebRtc";
        public static string Configuration_CollaborationTools_WhatsApp => "Configuration_CollaborationTools_WhatsApp";
        public static string Configuration_General => "Configuration_General";

        public static string Administration_ImportExport => "Administration_ImportExport";
        public static string Administration_LogViewer => "Administration_LogViewer";
        public static string Administration_PbxLogFile => "Administration_PbxLogFile";
        public static string Administration_SetFactorySettings => "Administration_SetFactorySettings";

        public static string LoginManagement_Users => "LoginManagement_Users";
        public static string LoginManagement_ExternalAuth => "LoginManagement_ExternalAuth";

        public static string Account_Profile => "Account_Profile";
        public static string Account_Password => "Account_Password";
        public static string Account_TwoFactorAuthentication => "Account_TwoFactorAuthentication";

        public static string About => "About";


        /// <summary>
        /// Each item helper returns "active" only when the resolved page key equals its constant,
        /// otherwise null. For example, with ActivePage "Configuration_Pbx",
        /// Configuration_Pbx_NavItemClass yields "active" and every other item helper yields null.
        /// </summary>
        public static string Home_Dashboard_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Home_Dashboard);
        }

        public static string Home_StatusMonitor_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Home_StatusMonitor);
        }

        public static string Configuration_Pbx_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_Pbx);
        }

        public static string Configuration_Security_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_Security);
        }

        public static string Configuration_Monitoring_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_Monitoring);
        }

        public static string Configuration_ConnectionQuality_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_ConnectionQuality);
        }

        public static string Configuration_Devices_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_Devices);
        }

        public static string Configuration_CollaborationTools_MicrosoftTeams_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_CollaborationTools_MicrosoftTeams);
        }

        public static string Configuration_CollaborationTools_WebRtc_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_CollaborationTools_WebRtc);
        }

        public static string Configuration_CollaborationTools_WhatsApp_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_CollaborationTools_WhatsApp);
        }

        public static string Configuration_General_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Configuration_General);
        }

        public static string Administration_ImportExport_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Administration_ImportExport);
        }

        public static string Administration_LogViewer_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Administration_LogViewer);
        }

        public static string Administration_PbxLogFile_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Administration_PbxLogFile);
        }

        public static string Administration_SetFactorySettings_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Administration_SetFactorySettings);
        }

        public static string LoginManagement_Users_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, LoginManagement_Users);
        }

        public static string LoginManagement_ExternalAuth_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, LoginManagement_ExternalAuth);
        }

        public static string Account_Profile_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Account_Profile);
        }

        public static string Account_Password_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Account_Password);
        }

        public static string Account_TwoFactorAuthentication_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, Account_TwoFactorAuthentication);
        }

        public static string About_NavItemClass(ViewContext viewContext)
        {
            return GetNavItemClass(viewContext, About);
        }

        /// <summary>
        /// Section helpers come in threes sharing one prefix test. When the section holds the
        /// active page, the container class is "show", the button class is null and aria-expanded
        /// is true. Otherwise they give null, "collapsable" and false.
        /// </summary>
        public static string Home_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Home_Collapsed(viewContext));
        }

        public static string Home_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Home_Collapsed(viewContext));
        }

        /// <summary>
        /// Passes the prefix-test result through unchanged, so true here means the section is
        /// rendered open.
        /// </summary>
        public static bool Home_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Home_Collapsed(viewContext);
        }

        public static string Configuration_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Configuration_Collapsed(viewContext));
        }

        public static string Configuration_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Configuration_Collapsed(viewContext));
        }

        public static bool Configuration_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Configuration_Collapsed(viewContext);
        }

        /// <summary>
        /// A nested section has its own prefix test, independent of its parent's, so a parent and
        /// child section can both be open for the same page key.
        /// </summary>
        public static string Configuration_HybridDevices_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Configuration_HybridDevices_Collapsed(viewContext));
        }

        public static string Configuration_HybridDevices_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Configuration_HybridDevices_Collapsed(viewContext));
        }

        public static bool Configuration_HybridDevices_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Configuration_HybridDevices_Collapsed(viewContext);
        }

        public static string Configuration_CollaborationTools_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Configuration_CollaborationTools_Collapsed(viewContext));
        }

        public static string Configuration_CollaborationTools_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Configuration_CollaborationTools_Collapsed(viewContext));
        }

        public static bool Configuration_CollaborationTools_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Configuration_CollaborationTools_Collapsed(viewContext);
        }

        public static string Administration_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Administration_Collapsed(viewContext));
        }

        public static string Administration_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Administration_Collapsed(viewContext));
        }

        public static bool Administration_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Administration_Collapsed(viewContext);
        }

        public static string Administration_LoginManagement_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Administration_LoginManagement_Collapsed(viewContext));
        }

        public static string Administration_LoginManagement_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Administration_LoginManagement_Collapsed(viewContext));
        }

        public static bool Administration_LoginManagement_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Administration_LoginManagement_Collapsed(viewContext);
        }

        public static string Account_CollapsableClass(ViewContext viewContext)
        {
            return GetCollapsableClass(Account_Collapsed(viewContext));
        }

        public static string Account_BtnCollapseClass(ViewContext viewContext)
        {
            return GetBtnCollapseClass(Account_Collapsed(viewContext));
        }

        public static bool Account_BtnCollapseAriaExpanded(ViewContext viewContext)
        {
            return Account_Collapsed(viewContext);
        }

        /// <summary>
        /// Despite the name, these tests return true when the section should be open, meaning the
        /// active key starts with the section's prefix. For example,
        /// "Configuration_CollaborationTools_WebRtc" matches both "Configuration" and
        /// "Configuration_CollaborationTools", so both levels open, while "Configuration_Pbx" opens
        /// only the outer one.
        /// </summary>
        private static bool Home_Collapsed(ViewContext viewContext)
        {
            // StartsWith(string) with no comparison argument is culture-sensitive and
            // case-sensitive. A key such as "home_dashboard" therefore leaves this section closed,
            // even though GetNavItemClass, which ignores case, would still mark the item active.
            return GetActivePage(viewContext).StartsWith("Home");
        }

        private static bool Configuration_Collapsed(ViewContext viewContext)
        {
            return GetActivePage(viewContext).StartsWith("Configuration");
        }

        private static bool Configuration_HybridDevices_Collapsed(ViewContext viewContext)
        {
            return GetActivePage(viewContext).StartsWith("Configuration_HybridDevices");
        }

        private static bool Configuration_CollaborationTools_Collapsed(ViewContext viewContext)
        {
            return GetActivePage(viewContext).StartsWith("Configuration_CollaborationTools");
        }

        private static bool Administration_LoginManagement_Collapsed(ViewContext viewContext)
        {
            return GetActivePage(viewContext).StartsWith("Administration_LoginManagement");
        }

        /// <summary>
        /// This prefix and the Account_ one include the underscore, while the Home and
        /// Configuration prefixes do not, so keys such as "HomeX" also match those two sections.
        /// </summary>
        private static bool Administration_Collapsed(ViewContext viewContext)
        {
            return GetActivePage(viewContext).StartsWith("Administration_");
        }

        private static bool Account_Collapsed(ViewContext viewContext)
        {
            return GetActivePage(viewContext).StartsWith("Account_");
        }

        /// <summary>
        /// The comparison is ordinal and ignores case. A null active page compares unequal to any
        /// key, so the item gets null.
        /// </summary>
        private static string GetNavItemClass(ViewContext viewContext, string page)
        {
            if (!String.Equals(GetActivePage(viewContext), page, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            
            return "active";
        }

        /// <summary>
        /// The ViewData value is used only when it is a string; a missing or non-string value falls
        /// back to the display name. For example, a display name of "/Pages/About.cshtml" yields
        /// "About", which equals the About key. The prefix tests call StartsWith on this result, so
        /// they need it to be non-null.
        /// </summary>
        private static string GetActivePage(ViewContext viewContext) =>
            viewContext.ViewData["ActivePage"] as string
            ?? Path.GetFileNameWithoutExtension(viewContext.ActionDescriptor.DisplayName);

        /// <summary>
        /// Inverted relative to the container: an open section's button gets no class, and a closed
        /// one gets "collapsable".
        /// </summary>
        private static string GetBtnCollapseClass(bool isCollapsed)
        {
            return !isCollapsed ? "collapsable" : null;
        }

        private static string GetCollapsableClass(bool isCollapsed)
        {
            // Only the open section's container gets "show"; closed sections get null.
            return isCollapsed ? "show" : null;
        }
    }
}
