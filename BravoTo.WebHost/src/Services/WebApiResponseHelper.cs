/*
 * Builds Web API response bodies by serializing a content object to JSON with Newtonsoft.Json and
 * then encrypting the text according to the requested encryption version. Error responses take the
 * same path, using an object that holds only a code and a message.
 */
using BravoTo.Module.Common.Crypt;
using BravoTo.WebHost.Models;
using Newtonsoft.Json;

namespace BravoTo.WebHost.Services
{
    public class WebApiResponseHelper
    {
        public static string CreateErrorResponse(WebApiReturnCode code, string message, WebApiEncryptionVersion encVersion)
        {
            // The anonymous type produces JSON properties named code and message, and Newtonsoft
            // writes the enum code as its number by default.
            return CreateResponse(new {code, message}, encVersion);
        }

        public static string CreateResponse(object content, WebApiEncryptionVersion encVersion)
        {
            var str = JsonConvert.SerializeObject(content);

            return EncryptResult(encVersion, str);
        }

        /// <summary>
        /// Only VERSION_1 is handled, encrypting with an AesCryptoBox built from a fixed key
        /// string. Any other version returns an empty string, not the plain JSON.
        /// </summary>
        private static string EncryptResult(WebApiEncryptionVersion encVersion, string str)
        {
            var retStr = "";
            if (encVersion == WebApiEncryptionVersion.VERSION_1)
            {
                var box = new AesCryptoBox("<AES_KEY_PLACEHOLDER>");
                retStr = box.CryptString(str);
            }

            return retStr;
        }
    }
}
