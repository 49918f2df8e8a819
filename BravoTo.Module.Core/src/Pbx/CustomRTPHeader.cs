/*
 * Serializes an RTP header into one byte array that is allocated once and rewritten on every call,
 * so repeated sends create no new arrays. The constructor sizes the output from Length and creates
 * a scratch array for each field. GetBytes packs the first 16-bit word from the flag fields and
 * turns each field into bytes through the three-argument SetBytes overloads. It then block-copies
 * them to fixed offsets and appends the optional extension profile, length and payload.
 */
using System;
using SIPSorcery.Net;

namespace BravoTo.Module.Core.Pbx
{
    internal class CustomRTPHeader : RTPHeader
    {
        /// <summary>
        /// Output array returned by GetBytes. Its size is fixed to Length at construction, so any
        /// later change that alters Length makes GetBytes throw.
        /// </summary>
        private readonly byte[] _buffer;

        //Allocate in object
        private byte[] _firstWordBuf;
        private byte[] _sequenceNumberBuf;
        private byte[] _timestampBuf;
        private byte[] _syncSourceBuf;
        private byte[] _extensionProfileBuf;
        private byte[] _extensionLengthBuf;

        public CustomRTPHeader() : base()
        {
            _buffer = new byte[Length];
            _firstWordBuf = new byte[2];
            _sequenceNumberBuf = new byte[2];
            _timestampBuf = new byte[4];
            _syncSourceBuf = new byte[4];
            _extensionProfileBuf = new byte[2];
            _extensionLengthBuf = new byte[2];
        }

        //
        // Summary:
        //     Get this RTP header as an array of bytes.
        //
        //
        // Returns:
        //     This RTP header as an array of bytes.
        public override byte[] GetBytes()
        {
            // Every offset below writes into _buffer, so a size other than the one fixed at
            // construction would give wrong or out-of-range writes.
            if(_buffer.Length != Length)
            {
                throw new InvalidOperationException("RTPHeader length changed!");
            }


            // Packs the first two header bytes: version at bit 14, padding at 13, extension at 12,
            // CSRC count from bit 8, marker at 7 and payload type in the low bits. Version 2 with
            // payload type 8 and nothing else set gives 32768 + 8 = 32776 (0x8008).
            // Convert.ToUInt16 throws OverflowException if the sum passes 65535.
            ushort firstWord = Convert.ToUInt16(Version * 16384 + PaddingFlag * 8192 + HeaderExtensionFlag * 4096 + CSRCCount * 256 + MarkerBit * 128 + PayloadType);
            
            if (BitConverter.IsLittleEndian)
            {
                // With true, SetBytes writes the high byte first, so sequence number 0x1234
                // becomes 12 34. The fields then go to fixed offsets 0, 2, 4 and 8.
                _firstWordBuf = SetBytes(firstWord, _firstWordBuf, true);
                _sequenceNumberBuf = SetBytes(SequenceNumber, _sequenceNumberBuf, true);
                _timestampBuf = SetBytes(Timestamp, _timestampBuf, true);
                _syncSourceBuf = SetBytes(SyncSource, _syncSourceBuf, true);

                Buffer.BlockCopy(_firstWordBuf, 0, _buffer, 0, 2);
                Buffer.BlockCopy(_sequenceNumberBuf, 0, _buffer, 2, 2);
                Buffer.BlockCopy(_timestampBuf, 0, _buffer, 4, 4);
                Buffer.BlockCopy(_syncSourceBuf, 0, _buffer, 8, 4);

                if (HeaderExtensionFlag == 1)
                {
                    _extensionProfileBuf = SetBytes(ExtensionProfile, _extensionProfileBuf, true);
                    _extensionLengthBuf = SetBytes(ExtensionLength, _extensionLengthBuf, true);

                    // The extension header follows the 4-byte CSRC entries. With CSRCCount 2, the
                    // profile goes to bytes 20–21 and the length to bytes 22–23.
                    Buffer.BlockCopy(_extensionProfileBuf, 0, _buffer, 12 + (4 * CSRCCount), 2);
                    Buffer.BlockCopy(_extensionLengthBuf, 0, _buffer, 14 + (4 * CSRCCount), 2);
                }
            }
            else
            {
                _firstWordBuf = SetBytes(firstWord, _firstWordBuf, false);
                _sequenceNumberBuf = SetBytes(SequenceNumber, _sequenceNumberBuf, false);
                _timestampBuf = SetBytes(Timestamp, _timestampBuf, false);
                _syncSourceBuf = SetBytes(SyncSource, _syncSourceBuf, false);

                Buffer.BlockCopy(_firstWordBuf, 0, _buffer, 0, 2);
                Buffer.BlockCopy(_sequenceNumberBuf, 0, _buffer, 2, 2);
                Buffer.BlockCopy(_timestampBuf, 0, _buffer, 4, 4);
                Buffer.BlockCopy(_syncSourceBuf, 0, _buffer, 8, 4);

                if (HeaderExtensionFlag == 1)
                {
                    _extensionProfileBuf = SetBytes(ExtensionProfile, _extensionProfileBuf, false);
                    _extensionLengthBuf = SetBytes(ExtensionLength, _extensionLengthBuf, false);

                    Buffer.BlockCopy(_extensionProfileBuf, 0, _buffer, 12 + (4 * CSRCCount), 2);
                    Buffer.BlockCopy(_extensionLengthBuf, 0, _buffer, 14 + (4 * CSRCCount), 2);
                }
            }
            
            // ExtensionLength is multiplied by 4 to get bytes, so a value of 3 copies 12 bytes of
            // ExtensionPayload to just after the 4-byte extension header.
            if (ExtensionLength > 0 && ExtensionPayload != null)
            {
                Buffer.BlockCopy(ExtensionPayload, 0, _buffer, 16 + (4 * CSRCCount), ExtensionLength * 4);
            }

            // The same array is returned on every call, so a caller that keeps the bytes must copy
            // them before the next GetBytes overwrites them.
            return _buffer;
        }


        #region Set Bytes

        private unsafe byte[] SetBytes(ushort value, byte[] arr)
        {
            fixed (byte* ptr = arr)
            {
                *(ushort*)ptr = value;
            }
            return arr;
        }

        /// <summary>
        /// Sets the bytes of a two byte number into the specified temporary array based on the targeted endianess. Much faster than using the BitConvert if large number of bytes
        /// </summary>
        /// <param name="value"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        private byte[] SetBytes(ushort value, byte[] arr, bool littleEndian)
        {
            // With littleEndian true, the most significant byte goes to index 0 (0xABCD → AB CD);
            // with false the order is reversed (CD AB). The array is filled in place and returned.
            if (littleEndian)
            {
                arr[0] = (byte)(value >> 8);
                arr[1] = (byte)(value);
            }
            else
            {
                arr[1] = (byte)(value >> 8);
                arr[0] = (byte)(value);
            }
            return arr;
        }

        private unsafe byte[] SetBytes(uint value, byte[] arr)
        {
            fixed (byte* ptr = arr)
            {
                *(int*)ptr = (int)value;
            }
            return arr;
        }

        /// <summary>
        /// Sets the bytes of a 4 byte number into the specified temporary array based on the targeted endianess. Much faster than using the BitConvert if large number of bytes
        /// </summary>
        /// <param name="value"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        private byte[] SetBytes(uint value, byte[] arr, bool littleEndian)
        {
            // Same scheme for four bytes: with true, 0x01020304 becomes 01 02 03 04; with false,
            // it becomes 04 03 02 01.
            if (littleEndian)
            {


                arr[0] = (byte)(value >> 24);
                arr[1] = (byte)(value >> 16);
                arr[2] = (byte)(value >> 8);
                arr[3] = (byte)(value);
            }
            else
            {
                arr[3] = (byte)(value >> 24);
                arr[2] = (byte)(value >> 16);
                arr[1] = (byte)(value >> 8);
                arr[0] = (byte)(value);
            }
            return arr;
        }
        #endregion
    }
}
