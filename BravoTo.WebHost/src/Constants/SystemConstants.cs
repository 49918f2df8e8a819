using System;

namespace BravoTo.WebHost.Constants
{
    public static class SystemConstants
    {
        public const string Company = "Northwind Media Ltd";
        public const string ProductName = "BravoTo";
        /// <summary>
        /// Lines are separated by newlines for plain text; the HtmlEnc variant below holds the same
        /// lines joined by &lt;br /&gt; for HTML output.
        /// </summary>
        public const string CompanyAddress = "Sample Road 12\n12345 Sampletown\nExampleland";
        public const string CompanyAddressHtmlEnc = "Sample Road 12<br />12345 Sampletown<br />Exampleland";
        public const string CompanyWebSiteDisplayStr = "www.northwind-media.example";
        public const string CompanyWebSiteAddress = "https://www.northwind-media.example";
        public const string ZammadAddress = "https://support.northwind-media.example";
        public const string ZammadDisplayStr = "support.northwind-media.example";
        public const string SupportMail = "support@northwind-media.example";
        public const string SupportTelNr = "+00 123 4567 890";

        public const string ConfigFileName = "config.json";

        public const string SystemId = "8255384189";

        public const string WebApiConnectionId = "2375027306";

        public const string WebRtcClientLogosFolder = "webrtcclientlogos";
        public const string NdiLogosFolder = "ndilogos";

        /// <summary>
        /// This is a static field rather than a const, so it is evaluated once during type
        /// initialization and a long-running process keeps the year it started in.
        /// </summary>
        public static string CopyRightYear = DateTime.Now.Year.ToString();
    }
}
