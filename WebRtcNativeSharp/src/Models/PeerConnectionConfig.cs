/*
 * Connection settings passed by reference to native SetConfiguration. They hold a port range, one
 * STUN url and up to three TURN servers with credentials. Field order and types therefore form the
 * layout native code reads.
 */
namespace WebRtcNativeSharp.Models
{
    public struct PeerConnectionConfig
    {
        public int MinPort { get; set; }

        public int MaxPort { get; set; }

        public string StunUrl { get; set; }

        public string Turn1Url { get; set; }
        public string Turn1Username { get; set; }
        public string Turn1Password { get; set; }

        public string Turn2Url { get; set; }
        public string Turn2Username { get; set; }
        public string Turn2Password { get; set; }

        public string Turn3Url { get; set; }
        public string Turn3Username { get; set; }
        public string Turn3Password { get; set; }

        public int MaxVideoReceiveBitrateInKbits { get; set; }
    }
}
