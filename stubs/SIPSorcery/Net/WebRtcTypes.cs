// Stand-in for the WebRTC signalling data types of the SIPSorcery library (not served by NuGet),
// as 007, 011 and 013 use them: plain data with JSON forms. Written from the callers.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SIPSorcery.Net
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RTCSdpType { answer, offer, pranswer, rollback }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type { get; set; }
        public string sdp { get; set; }

        public string toJSON() => JsonSerializer.Serialize(this);

        public static bool TryParse(string json, out RTCSessionDescriptionInit init)
        {
            return RTCJson.TryParse(json, out init);
        }
    }

    public class RTCIceCandidateInit
    {
        public string candidate { get; set; }
        public string sdpMid { get; set; }
        public ushort sdpMLineIndex { get; set; }
        public string usernameFragment { get; set; }

        public string toJSON() => JsonSerializer.Serialize(this, RTCJson.Options);

        public static bool TryParse(string json, out RTCIceCandidateInit init)
        {
            return RTCJson.TryParse(json, out init) && init.candidate != null;
        }
    }

    public class RTCIceCandidate
    {
        public string candidate { get; }
        public string sdpMid { get; }
        public ushort sdpMLineIndex { get; }
        public string usernameFragment { get; }

        /// <summary>
        /// The constructor copies the four fields as given and does not parse or check the
        /// candidate text, unlike SIPSorcery, which parses it into foundation, priority, address,
        /// port, type and the other ICE fields.
        /// </summary>
        public RTCIceCandidate(RTCIceCandidateInit init)
        {
            candidate = init.candidate;
            sdpMid = init.sdpMid;
            sdpMLineIndex = init.sdpMLineIndex;
            usernameFragment = init.usernameFragment;
        }

        public string toJSON()
        {
            return new RTCIceCandidateInit { candidate = candidate, sdpMid = sdpMid, sdpMLineIndex = sdpMLineIndex, usernameFragment = usernameFragment }.toJSON();
        }

        public override string ToString() => candidate;
    }

    internal static class RTCJson
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        internal static bool TryParse<T>(string json, out T value) where T : class
        {
            value = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                value = JsonSerializer.Deserialize<T>(json, Options);
                return value != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
