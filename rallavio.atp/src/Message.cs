/*
 * Holds a message type, payload and address, and serializes the type and payload behind a length
 * prefix for sending.
 */
using System;
using System.Net;
using System.Security.Cryptography;

namespace rallavio.atp
{
    public enum MessageType: Byte
    {
        Plain = 0x1,
        Encrypted = 0x2,
        AESKey = 0x3,
        AESKeyRequest = 0x4,
        Package = 0x05
    }

    public class NetworkMessage
    {
        private Byte[] _arbtData;

        public IPAddress Address { get; set; }
        public MessageType MessageType { get; set; }
        public Byte[] Data { get { return _arbtData; } set { _arbtData = value; } }
        public Byte[] Bytes
        {
            get
            {
                // The length counts the type byte plus the payload, so 3 data bytes give 4; Data
                // must be set first, since a null Data throws here.
                UInt32 nLength = (UInt32)(Data.Length + 0x01);
                // The header is a 0x00 byte, the length as four big-endian bytes, then the type
                // byte; for 3 data bytes it reads 00 00 00 00 04 followed by the type.
                Byte[] arbtHeader = { 0x00, (Byte)((nLength >> 0x18) & 0xFF), (Byte)((nLength >> 0x10) & 0xFF), (Byte)((nLength >> 0x08) & 0xFF), (Byte)(nLength & 0xFF), (Byte)MessageType };
                return arbtHeader.append(Data);
            }
        }

        public NetworkMessage() { }

        public NetworkMessage(MessageType type_)
        {
            MessageType = type_;
        }
    }
}
