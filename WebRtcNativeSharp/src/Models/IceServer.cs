/*
 * Describes one ICE server entry: its address or addresses, credentials, TLS certificate policy
 * and TLS options. TlsCertPolicy members take the values 0 and 1 from their order of declaration.
 */
namespace WebRtcNativeSharp.Models
{
    // See native/api/peer_connection_interface.h
    // webrtc::PeerConnectionInterface::TlsCertPolicy
    public enum TlsCertPolicy
    {
        /// <summary>
        /// Value 0; the next member is 1, so inserting a member above shifts every later value.
        /// </summary>
        kTlsCertPolicySecure,
        kTlsCertPolicyInsecureNoCheck
    }
    
    public struct IceServer
    {
        public string uri { get; set; }

        public string[] urls { get; set; }

        public string username { get; set; }

        public string password { get; set; }

        public TlsCertPolicy tls_cert_policy { get; set; }

        public string hostname { get; set; }

        public string[] tls_alpn_protocols { get; set; }

        public string[] tls_elliptic_curves { get; set; }
    }
}
