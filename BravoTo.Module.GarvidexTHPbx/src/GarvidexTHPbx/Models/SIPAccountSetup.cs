/*
 * Holds user-name and password patterns for SIP accounts, together with the placeholder tokens
 * those patterns may contain.
 */
namespace BravoTo.Module.GarvidexTHPbx.Models
{
    public class SIPAccountSetup
    {
        public const string DeviceNameReplaceString = "{DeviceName}";
        public const string AccountIndexReplaceString = "{AccountIndex}";
        public const string StudioReplaceString = "{Studio}";

        public string UserNamePattern { get; set; }

        public string PasswordPattern { get; set; }
    }
}
