/*
 * Holds the Teams bot settings: tenant and app credentials, the bot's base URL, media instance
 * ports, the media service name and a certificate value.
 */
using System;

namespace BravoTo.Module.MicrosoftTeamsBot.Models
{
    public class TeamsBotOptions
    {
        public string TenantId { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public Uri BotBaseUrl { get; set; }
        public int MediaInstanceInternalPort { get; set; }
        public int MediaInstancePublicPort { get; set; }
        public string MediaServiceFqdn { get; set; }
        public string Certificate { get; set; }
    }
}
