/*
 * Holds optional user-name and password pattern strings, plus three constant brace-delimited
 * tokens that can appear in them.
 */
namespace BravoTo.Module.Core.Models
{
    public class AccountDefaultSettings
	{
		public const string DeviceNameReplaceString = "{DeviceName}";
		public const string AccountIndexReplaceString = "{AccountIndex}";
		public const string StudioReplaceString = "{Studio}";

        public string? UserNamePattern { get; set; }
        public string? PasswordPattern { get; set; }
    }
}
