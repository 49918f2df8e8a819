/*
 * Endpoint and header settings for an HTTP messaging API, with defaults.
 */
using System;
using System.Net.Http;

namespace BravoTo.Module.Common.Models
{
    public class WhatsAppApiOptions
    {
        public string BaseUrl { get; set; } = "https://waba-v2.360dialog.io";
        public string MediaCdnHost { get; set; } = "https://lookaside.fbsbx.com";
        public string HubUrl { get; set; } = "https://hub.360dialog.com";

        public string ApiKeyHeaderName { get; set; } = "D360-API-KEY";

        /// <summary>
        /// Joins the parts with exactly one slash, treating null as empty: "a/" and "/v1/x" give
        /// "a/v1/x".
        /// </summary>
        public string Url(string relativePath)
            => (BaseUrl ?? "").TrimEnd('/') + "/" + (relativePath ?? "").TrimStart('/');
        public const string SectionName = "WhatsAppApi";
    }
}
