/*
 * Holds an application account: its name, screen name, scope and redirect. The key, secret and
 * token values are plain string properties, and nothing here validates them.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThSocialMediaAccounts
    {
        public int ApplicationId { get; set; }
        public int? ApplicationType { get; set; }
        public string ApplicationName { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string SignatureMethod { get; set; }
        public string Version { get; set; }
        public string Token { get; set; }
        public string TokenSecret { get; set; }
        public string ScreenName { get; set; }
        public string AppId { get; set; }
        public string Scope { get; set; }
        public string AppSecret { get; set; }
        public string Redirect { get; set; }
    }
}
