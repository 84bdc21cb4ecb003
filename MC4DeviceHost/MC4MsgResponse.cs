/*
 * Decodes device response frames. MC4MsgResponse reads the header fields from the first 14 bytes
 * and takes the payload between that header and an 8-byte trailer. It checks a CRC32 over
 * everything before the trailer against the trailer's first 4 bytes. MC4MsgResponseFactory reads
 * the first 4 bytes as a message type and builds the matching response subclass from the same
 * buffer.
 */
using System;
using System.Linq;
using MC4Core;
using MC4Device_Host.ExtensionMethods_Byte;
using Raize.CodeSiteLogging;

namespace MC4Device_Host
{
    public class MC4MsgResponse
    {
        public UInt32 StartMarker = 0;
        public UInt16 SlaveAddress = 0;
        public UInt16 StructureID = 0;
        public UInt16 MessageID = 0;
        public Byte Param1 = 0;
        public Byte Param2 = 0;
        public Byte Param3 = 0;
        public Byte Param4 = 0;
        public UInt16 PayloadSize = 0;
        public UInt32 CRC = 0;
        public Boolean CRCValid = false;
        public Byte[] PayloadBytes
        {
            get
            {
                try
                {
                    // The payload is the bytes after the 14-byte header, minus the 8 trailer
                    // bytes: a 30-byte frame yields bytes 14 to 21. A frame shorter than 22 bytes
                    // gives a non-positive count, so Take returns an empty array, and a missing
                    // RawBytes gives null.
                    return RawBytes?.Skip(14).Take(RawBytes.Length - 22).ToArray();
                }
                catch (Exception e)
                {
                    CodeSite.SendException("PayloadBytes get", e);
                    return null;
                }

            }
        }
        public Byte[] RawBytes = null;

        /// <summary>
        /// With null data every field keeps its default, so CRCValid stays false; a frame too short
        /// for the header reads makes BitConverter or the indexing throw.
        /// </summary>
        public MC4MsgResponse(Byte[] AData)
        {
            if (AData == null)
                return;
            RawBytes = AData;

            //== Byte 00-03 : Start Marker  ==
            //== Byte 04-05 : Slave address ==
            //== Byte 06-07 : Structure ID  ==
            //== Byte 08-09 : MessageID     ==
            //== Byte 10    : Param1        ==
            //== Byte 11    : Param2        ==
            //== Byte 12    : Param3        ==
            //== Byte 13    : Param4        ==

            StartMarker = BitConverter.ToUInt32(RawBytes, 0);
            SlaveAddress = BitConverter.ToUInt16(RawBytes, 4);
            StructureID = BitConverter.ToUInt16(RawBytes, 6);
            MessageID = BitConverter.ToUInt16(RawBytes, 8);
            Param1 = RawBytes[10];
            Param2 = RawBytes[11];
            Param3 = RawBytes[12];
            Param4 = RawBytes[13];

            // PayloadSize is read from bytes 12-13, the same bytes that give Param3 and Param4.
            PayloadSize = BitConverter.ToUInt16(RawBytes, 12);

            // The CRC covers every byte before the trailer, starting from UInt32.MaxValue, and is
            // compared with the 4 bytes at Length-8; the last 4 bytes are not read here.
            UInt32 calccrc = CRC32.CalcCRC(RawBytes, RawBytes.Length - 8, UInt32.MaxValue);
            CRC = BitConverter.ToUInt32(RawBytes, RawBytes.Length - 8);
            CRCValid = (calccrc == CRC);
        }

        public override string ToString()
        {
            return $"{this.GetType().Name}: Marker [{StartMarker:X8}], Slave Address [{SlaveAddress}], " +
                   $"Structure ID [{StructureID:X4}], MessageID [{MessageID:X4}], " +
                   $"Params [{Param1:X2} {Param2:X2} {Param3:X2} {Param4:X2}], " +
                   $"PayloadSize [{PayloadSize}], " +
                   $"CRCValid [{CRCValid}]";
        }
    }

    static class MC4MsgResponseFactory
    {
        /// <summary>
        /// The Debug.Assert is compiled only into debug builds, so in a release build null data
        /// fails at AData.Length. Fewer than 4 bytes throws before any decoding.
        /// </summary>
        public static MC4MsgResponse MakeMsgResponse(Byte[] AData)
        {
            System.Diagnostics.Debug.Assert(AData != null);
            if (AData.Length < 4)
            {
                throw new Exception(string.Format("MakeMsgResponse: insufficient byte data [{0}]", AData));
            }
            try
            {
                // The first 4 bytes, in machine byte order, pick the subclass; the base
                // constructor reads the same bytes again as StartMarker.
                MC4DASMessageType messagetype = (MC4DASMessageType)BitConverter.ToUInt32(AData, 0);
                switch (messagetype)
                {
                    case MC4DASMessageType.DeviceID:
                        return new MC4MsgResponse_DeviceID(AData);
                    case MC4DASMessageType.InitiateSend:
                        return new MC4MsgResponse_InitiateSend(AData);
                    case MC4DASMessageType.RangeSend:
                        return new MC4MsgResponse_RangeSend(AData);
                    case MC4DASMessageType.PacketsSend:
                        return new MC4MsgResponse_PacketsSend(AData);
                    case MC4DASMessageType.InitiateReceive:
                        return new MC4MsgResponse_InitiateReceive(AData);
                    case MC4DASMessageType.PacketReceive:
                        return new MC4MsgResponse_PacketReceive(AData);
                    case MC4DASMessageType.StructAccept:
                        return new MC4MsgResponse_StructAccept(AData);
                    case MC4DASMessageType.StructCRC:
                        return new MC4MsgResponse_StructCRC(AData);
                    case MC4DASMessageType.PacketReceiveSync:
                        return new MC4MsgResponse_PacketReceiveSync(AData);
                    case MC4DASMessageType.EraseROM:
                        return new MC4MsgResponse_EraseROM(AData);
                    case MC4DASMessageType.ActivateROM:
                        return new MC4MsgResponse_ActivateROM(AData);
                    // An unrecognised type is logged as a byte string and thrown.
                    default:
                        CodeSite.Send(AData.ToByteString());
                        throw new Exception(string.Format("MakeMsgResponse: Unknown DAS message type [{0}]", messagetype));
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and rethrown unchanged, including exceptions raised by
                // the subclass constructors.
                CodeSite.SendException("MakeMsgResponse", ex);
                throw;
            }
        }
    }
}
