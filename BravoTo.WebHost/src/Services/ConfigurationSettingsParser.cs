/*
 * Converts each settings group between the stored configuration types and the API models, with one
 * ParseX overload per direction so the argument type picks the direction. Most conversions copy
 * fields one to one, replace null strings with empty strings and turn a null TURN server list into
 * an empty array. The only nested data are the TURN server entries, which are rebuilt as new
 * objects of the target type.
 */
using System.Linq;
using BravoTo.WebHost.Models.ApiModels;
using Config = BravoTo.Module.Configuration.Models;

namespace BravoTo.WebHost.Services
{
    public static class ConfigurationSettingsParser
	{
        public static PbxSettingsModel ParsePbxSettings(Config.CS_Pbx pbxSettings)
        {
            // A null Ip becomes an empty string in both directions, and Port is copied unchanged.
            return new PbxSettingsModel()
            {
                Ip = pbxSettings.Ip ?? "",
                Port = pbxSettings.Port
            };
        }

        public static Config.CS_Pbx ParsePbxSettings(PbxSettingsModel pbxSettings)
        {
            return new Config.CS_Pbx()
            {
                Ip = pbxSettings.Ip ?? "",
                Port = pbxSettings.Port
            };
        }

        public static SecuritySettingsModel ParseSecuritySettings(Config.CS_Security securitySettings)
        {
            // A null security section reads as all three blocks off, because the null-conditional
            // access falls through to false.
            return new SecuritySettingsModel()
            {
                BlockPasswordLoginFromPublicUrl = securitySettings?.BlockPasswordLoginFromPublicUrl ?? false,
                BlockExternalLoginFromPublicUrl = securitySettings?.BlockExternalLoginFromPublicUrl ?? false,
                BlockApiAccessFromPublicUrl = securitySettings?.BlockApiAccessFromPublicUrl ?? false
            };
        }

        public static Config.CS_Security ParseSecuritySettings(SecuritySettingsModel securitySettings)
        {
            // The same null rule applies on the way back: a null model stores all three flags as
            // false.
            return new Config.CS_Security()
            {
                BlockPasswordLoginFromPublicUrl = securitySettings?.BlockPasswordLoginFromPublicUrl ?? false,
                BlockExternalLoginFromPublicUrl = securitySettings?.BlockExternalLoginFromPublicUrl ?? false,
                BlockApiAccessFromPublicUrl = securitySettings?.BlockApiAccessFromPublicUrl ?? false
            };
        }

        public static Config.CS_HybridDeviceSettings ParseHybridDeviceSettings(HybridDeviceSettingsModel deviceSettings)
        {
            // DeviceType is stored as its integer enum value, and DeviceName is copied as given,
            // including null.
            return new Config.CS_HybridDeviceSettings()
            {
                Id = deviceSettings.Id,
                DeviceName = deviceSettings.DeviceName,
                DeviceType = (int)deviceSettings.DeviceType
            };
        }

        public static HybridDeviceSettingsModel ParseHybridDeviceSettings(Config.CS_HybridDeviceSettings deviceSettings)
        {
            // The stored integer is cast straight back to HybridDeviceType, so a number outside
            // the enum survives as an unnamed enum value; a null name becomes an empty string.
            return new HybridDeviceSettingsModel()
            {
                Id = deviceSettings.Id,
                DeviceName = deviceSettings.DeviceName ?? "",
                DeviceType = (Module.Core.Models.HybridDeviceType)deviceSettings.DeviceType
            };
        }

        public static TeamsConnectionSettingsModel ParseTeamsConnectionSettings(Config.CS_TeamsConnection connectionSettings)
        {
            // The three strings fall back to empty strings, while the ports and the
            // reachability-test flag are copied unchanged.
            return new TeamsConnectionSettingsModel()
            {
                ServerUrl = connectionSettings.ServerUrl ?? "",
                Certificate = connectionSettings.Certificate ?? "",
                MediaFqdn = connectionSettings.MediaFqdn ?? "",
                InternalMediaPort = connectionSettings.InternalMediaPort,
                PublicMediaPort = connectionSettings.PublicMediaPort,
                SkipLocalServerUrlReachableTest = connectionSettings.SkipLocalServerUrlReachableTest
            };
        }

        public static Config.CS_TeamsConnection ParseTeamsConnectionSettings(TeamsConnectionSettingsModel connectionSettings)
        {
            // This mirrors the read direction with the same fallbacks, so the result never holds
            // null for ServerUrl, Certificate or MediaFqdn.
            return new Config.CS_TeamsConnection()
            {
                ServerUrl = connectionSettings.ServerUrl ?? "",
                Certificate = connectionSettings.Certificate ?? "",
                MediaFqdn = connectionSettings.MediaFqdn ?? "",
                InternalMediaPort = connectionSettings.InternalMediaPort,
                PublicMediaPort = connectionSettings.PublicMediaPort,
                SkipLocalServerUrlReachableTest = connectionSettings.SkipLocalServerUrlReachableTest
            };
        }

        public static WebRtcSettingsModel ParseWebRtcSettings(Config.CS_WebRtcSettings webRtcSettings)
        {
            // Field names differ between the two sides: MinRtpPort and MaxRtpPort map to
            // RtpStartPort and RtpEndPort, and MaxVideoReceiveBitrateInKbits maps to
            // MaxVideoReceiveBitrateInKibts.
            return new WebRtcSettingsModel()
            {
                BaseUrl = webRtcSettings.BaseUrl ?? "",
                StunUrl = webRtcSettings.StunUrl ?? "",
                TurnServers = webRtcSettings.TurnServers != null ? webRtcSettings.TurnServers.Select(s => new WebRtcTurnServerModel()
                {
                    Url = s.Url,
                    Username = s.Username,
                    Password = s.Password
                }).ToArray() : new WebRtcTurnServerModel[0],
                UseRtpPortRange = webRtcSettings.UseRtpPortRange,
                RtpStartPort = webRtcSettings.MinRtpPort,
                RtpEndPort = webRtcSettings.MaxRtpPort,
                MaxVideoReceiveBitrateInKibts = webRtcSettings.MaxVideoReceiveBitrateInKbits,
                MaxVideoReceiveResolution = webRtcSettings.MaxVideoReceiveResolution
            };
        }

        public static Config.CS_WebRtcSettings ParseWebRtcSettings(WebRtcSettingsModel webRtcSettings)
        {
            // This reverses the read conversion, mapping RtpStartPort and RtpEndPort back to
            // MinRtpPort and MaxRtpPort; a model with no TURN list stores an empty array, so a
            // null list comes back empty after a round trip.
            return new Config.CS_WebRtcSettings()
            {
                BaseUrl = webRtcSettings.BaseUrl ?? "",
                StunUrl = webRtcSettings.StunUrl ?? "",
                TurnServers = webRtcSettings.TurnServers != null ? webRtcSettings.TurnServers.Select(s => new Config.CS_WebRtcTurnServerSettings()
                {
                    Url = s.Url,
                    Username = s.Username,
                    Password = s.Password
                }).ToArray() : new Config.CS_WebRtcTurnServerSettings[0],
                UseRtpPortRange = webRtcSettings.UseRtpPortRange,
                MinRtpPort = webRtcSettings.RtpStartPort,
                MaxRtpPort = webRtcSettings.RtpEndPort,
                MaxVideoReceiveBitrateInKbits = webRtcSettings.MaxVideoReceiveBitrateInKibts,
                MaxVideoReceiveResolution = webRtcSettings.MaxVideoReceiveResolution
            };
        }

        public static WhatsAppConnectionSettingsModel ParseWhatsAppConnectionSettings(Config.CS_WhatsAppConnectionSettings connectionSettings)
        {
            // This shares the TURN and RTP port handling of the WebRTC conversion. WebhookUsername
            // falls back to an empty string, but WebhookPassword is copied as is, so a null
            // password stays null.
            return new WhatsAppConnectionSettingsModel()
            {
                PublicServerUrl = connectionSettings.PublicServerUrl ?? "",
                StunUrl = connectionSettings.StunUrl ?? "",
                TurnServers = connectionSettings.TurnServers != null ? connectionSettings.TurnServers.Select(s => new WebRtcTurnServerModel()
                {
                    Url = s.Url,
                    Username = s.Username,
                    Password = s.Password
                }).ToArray() : new WebRtcTurnServerModel[0],
                UseRtpPortRange = connectionSettings.UseRtpPortRange,
                RtpStartPort = connectionSettings.MinRtpPort,
                RtpEndPort = connectionSettings.MaxRtpPort,
                WebhookUsername = connectionSettings.WebhookUsername ?? "",
                WebhookPassword = connectionSettings.WebhookPassword
            };
        }

        public static Config.CS_WhatsAppConnectionSettings ParseWhatsAppConnectionSettings(WhatsAppConnectionSettingsModel connectionSettings)
        {
            // The write direction uses the same mappings: a model with RtpStartPort 10000,
            // RtpEndPort 20000 and TurnServers null stores MinRtpPort 10000, MaxRtpPort 20000 and
            // an empty TURN array.
            return new Config.CS_WhatsAppConnectionSettings()
            {
                PublicServerUrl = connectionSettings.PublicServerUrl ?? "",
                StunUrl = connectionSettings.StunUrl ?? "",
                TurnServers = connectionSettings.TurnServers != null ? connectionSettings.TurnServers.Select(s => new Config.CS_WebRtcTurnServerSettings()
                {
                    Url = s.Url,
                    Username = s.Username,
                    Password = s.Password
                }).ToArray() : new Config.CS_WebRtcTurnServerSettings[0],
                UseRtpPortRange = connectionSettings.UseRtpPortRange,
                MinRtpPort = connectionSettings.RtpStartPort,
                MaxRtpPort = connectionSettings.RtpEndPort,
                WebhookUsername = connectionSettings.WebhookUsername ?? "",
                WebhookPassword = connectionSettings.WebhookPassword
            };
        }
    }
}
