using BravoTo.Module.Domain;
using BravoTo.Module.Domain.Enums;

namespace BravoTo.Module.GarvidexTHPbx.Models
{
    public class LicenseInfo
    {
        public BravoToLicense License { get; set; }

        public int LineCount { get; set; }

        public int VideoCount { get; set; }

        public int NdiExtensionCount { get; set; }

        public bool HasMcsTypeFlags { get; set; }       // to check if MCS type flags have been successfully decoded

        public bool HasWebRTC { get; set; }

        public bool HasTeams { get; set; }

        public bool HasWhatsApp { get; set; }

        public bool HasVideo { get; set; }

        public bool HasWebRTCInvitationTool { get; set; }


        public bool EnableWebRtc
        {
            get
            {
                // if mcs type flags not used in UA: WebRTC = true, because the default is to have both WebRTC and Teams.
                // if mcs type flags are used in UA: WebRTC if available, no "default" for licensing, it must have been explicitly provided by the PBX
                if (!HasMcsTypeFlags)
                {
                    return true;
                }
                return HasWebRTC;
            }
        }

        public bool EnableMicrosoftTeams
        {
            get
            {
                // see comment of EnableWebRtc - Standard has no Teams license, Professional has
                if (!HasMcsTypeFlags)
                {
                    return License == BravoToLicense.Professional;
                }
                return HasTeams;
            }
        }

        public bool EnableWhatsApp
        {
            get
            {
                return HasWhatsApp;
            }
        }
    }
}
