/*
 * Builds an RTP packet whose header and whole-packet buffer are allocated once, then fills that
 * buffer with the header bytes followed by the payload on each GetBytes.
 */
using SIPSorcery.Net;

namespace BravoTo.Module.Core.Pbx
{
    public class CustomRTPPacket : RTPPacket
    {
        private readonly byte[] _buffer;   //Buffer for whole packet


        public CustomRTPPacket(int payloadSize) : base()
        {
            Header = new CustomRTPHeader();
            Payload = new byte[payloadSize];
            _buffer = new byte[Header.Length + payloadSize];
        }

        
        public override byte[] GetBytes()
        {
            var headerBytes = Header.GetBytes();

            System.Array.Copy(headerBytes, _buffer, headerBytes.Length);
            System.Array.Copy(Payload, 0, _buffer, headerBytes.Length, Payload.Length);
            
            // The same array is returned every call; copy it before reuse.
            return _buffer;
        }
    }
}
