/*
 * Packs a WebRTC link id, a hybrid device id and a studio number into one string and unpacks it
 * again. The transform is plain Base64 of the UTF-8 text joined with underscores, and no key is
 * involved. TryDecryptLinkId reverses EncryptLinkId when neither id contains an underscore and
 * studio is non-negative.
 */
using System;
using System.Text;

namespace BravoTo.WebHost.Services
{
    public class WebRtcLinkEncryptionService : IWebRtcLinkEncryptionService
    {
        public string EncryptLinkId(string webRtcLinkId, string hybridDeviceId, int studio)
        {
            // Example: ("abc", "dev1", 2) gives "abc_dev1_2", which is then Base64-encoded.
            var str = $"{webRtcLinkId}_{hybridDeviceId}_{studio.ToString()}";
            return EncodeBase64(str);
        }

        /// <summary>
        /// The out values start as "", "" and -1, so callers see these on every early failure. Once
        /// the split succeeds, the two ids are already filled in, even if the method then returns
        /// false.
        /// </summary>
        public bool TryDecryptLinkId(string id, out string webRtcLinkId, out string hybridDeviceId, out int studio)
        {
            webRtcLinkId = "";
            hybridDeviceId = "";
            studio = -1;
            string str;
            // Invalid Base64 throws FormatException and a null id throws ArgumentNullException;
            // both make the method return false, while other exceptions propagate.
            try
            {
                str = DecodeBase64(id);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentNullException)
            {
                return false;
            }
            var linkInfos = str.Split('_');

            // Exactly three parts are required, so an id containing "_" gives four or more parts
            // and fails, as "a_b_dev_2" does.
            if (linkInfos.Length != 3)
            {
                return false;
            }

            webRtcLinkId = linkInfos[0];
            hybridDeviceId = linkInfos[1];
            // A non-numeric studio leaves -1 in place, which the final check rejects, as it does a
            // negative number such as "-3".
            if (int.TryParse(linkInfos[2], out var res))
            {
                studio = res;
            }

            return !string.IsNullOrEmpty(webRtcLinkId) && !string.IsNullOrEmpty(hybridDeviceId) && studio >= 0;
        }

        private string EncodeBase64(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(bytes);
        }

        private string DecodeBase64(string str)
        {
            var bytes = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
