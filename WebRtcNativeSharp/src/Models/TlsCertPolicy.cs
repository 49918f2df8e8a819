/*
 * Lists two certificate policies; kTlsCertPolicySecure is 0, so it is the default.
 */
namespace WebRtcNativeSharp.Models {
    public enum TlsCertPolicy {
        kTlsCertPolicySecure,
        kTlsCertPolicyInsecureNoCheck
    }
}
