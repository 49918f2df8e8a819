// Stand-in for the digest authentication of the SIPSorcery library (not served by NuGet), as 012
// calls it. Written from the callers (RFC 2617 MD5 digest).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP.App
{
    public interface ISIPAccount
    {
        string ID { get; }
        string SIPUsername { get; }
        string SIPPassword { get; }
        string HA1Digest { get; }
        string SIPDomain { get; }
        bool IsDisabled { get; }
    }

    public class SIPRequestAuthenticationResult
    {
        public bool Authenticated { get; set; }
        public SIPResponseStatusCodesEnum ErrorResponse { get; set; }
        public SIPAuthenticationHeader AuthenticationRequiredHeader { get; set; }
    }

    public static class SIPRequestAuthenticator
    {
        private static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(5);
        private static readonly ConcurrentDictionary<string, DateTime> _issuedNonces = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Checks the request's digest credentials against the account password. The digest user
        /// name goes into HA1 as sent, so a device may carry other text there than its SIP user;
        /// the account is chosen by the caller. The response is checked with the qop, nc and
        /// cnonce the request carries. Without credentials, with an unknown or stale nonce or a
        /// wrong response the result is 401 with a fresh challenge.
        /// </summary>
        public static SIPRequestAuthenticationResult AuthenticateSIPRequest(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest, ISIPAccount sipAccount)
        {
            if (sipAccount == null || sipAccount.IsDisabled)
            {
                return new SIPRequestAuthenticationResult { ErrorResponse = SIPResponseStatusCodesEnum.Forbidden };
            }

            string realm = !string.IsNullOrEmpty(sipAccount.SIPDomain) ? sipAccount.SIPDomain : sipRequest.URI.Host;
            var credentials = sipRequest.Header.AuthenticationHeaders.FirstOrDefault(h => !h.IsChallenge)?.SIPDigest;

            if (credentials != null)
            {
                if (credentials.Username == null || credentials.Nonce == null || credentials.Response == null || credentials.Realm == null)
                {
                    return new SIPRequestAuthenticationResult { ErrorResponse = SIPResponseStatusCodesEnum.BadRequest };
                }

                if (_issuedNonces.TryGetValue(credentials.Nonce, out var issued) && DateTime.UtcNow - issued < NonceLifetime)
                {
                    string ha1 = !string.IsNullOrEmpty(sipAccount.HA1Digest) && sipAccount.SIPPassword == null
                        ? sipAccount.HA1Digest
                        : Md5Hex($"{credentials.Username}:{credentials.Realm}:{sipAccount.SIPPassword}");
                    string ha2 = Md5Hex($"{sipRequest.Method}:{credentials.URI}");
                    string expected = credentials.Qop != null
                        ? Md5Hex($"{ha1}:{credentials.Nonce}:{credentials.NonceCount}:{credentials.Cnonce}:{credentials.Qop}:{ha2}")
                        : Md5Hex($"{ha1}:{credentials.Nonce}:{ha2}");

                    if (string.Equals(expected, credentials.Response, StringComparison.OrdinalIgnoreCase))
                    {
                        return new SIPRequestAuthenticationResult { Authenticated = true };
                    }
                }
            }

            foreach (var old in _issuedNonces.Where(n => DateTime.UtcNow - n.Value > NonceLifetime).ToList())
            {
                _issuedNonces.TryRemove(old.Key, out _);
            }
            string nonce = Guid.NewGuid().ToString("N");
            _issuedNonces[nonce] = DateTime.UtcNow;

            return new SIPRequestAuthenticationResult
            {
                ErrorResponse = SIPResponseStatusCodesEnum.Unauthorised,
                AuthenticationRequiredHeader = new SIPAuthenticationHeader(new SIPAuthorisationDigest { Realm = realm, Nonce = nonce }, true)
            };
        }

        internal static string Md5Hex(string value)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }
    }
}
