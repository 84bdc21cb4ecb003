/*
 * Builds the byte frames sent to a device. Each public method picks a DAS message type and fills
 * up to four parameter bytes. The private builder then lays out a fixed 14-byte header and appends
 * a CRC32 over that header. The calling method appends any payload and the end marker. All
 * multi-byte fields go through BitConverter, so their byte order is the host's, and each call
 * returns a fresh array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MC4Core;

namespace MC4Device_Host
{
    public class MC4ProtocolMessageHelper
    {
        //this is sent
        private const uint endmarker = 0xEFFACE00;

        private static List<byte> MakeDASProtocolMessage(MC4DASMessageType AMsgType,
                                                         ushort ASlaveAddr,
                                                         MC4AccessStructureID AStructureID,
                                                         ushort AMsgID,
                                                         byte AParam1=0,
                                                         byte AParam2=0,
                                                         byte AParam3=0,
                                                         byte AParam4=0)
        {
            // Header layout: 4 bytes message type, 2 slave address, 2 structure ID, 2 message ID,
            // then four parameter bytes, 14 bytes in all.
            var bytelist = new List<byte>();
            bytelist.AddRange(BitConverter.GetBytes((uint)AMsgType));
            bytelist.AddRange(BitConverter.GetBytes(ASlaveAddr));
            bytelist.AddRange(BitConverter.GetBytes((ushort)AStructureID));
            bytelist.AddRange(BitConverter.GetBytes(AMsgID));
            bytelist.Add(AParam1);
            bytelist.Add(AParam2);
            bytelist.Add(AParam3);
            bytelist.Add(AParam4);

            // The CRC covers only the 14 header bytes and is seeded with 0xffffffff. A frame
            // without payload is therefore 14 + 4 CRC + 4 end-marker bytes, 22 bytes in all.
            uint crc = CRC32.CalcCRC(bytelist.ToArray(), bytelist.Count, 0xffffffffu);
            bytelist.AddRange(BitConverter.GetBytes(crc));

            return bytelist;
        }

        public static byte[] MakeMessage_PrepareReadStructure(ushort ASlaveAddr,
                                                              MC4AccessStructureID AStructureID,
                                                              ushort AMsgID)
        {
            var ret = MakeDASProtocolMessage(MC4DASMessageType.InitiateSend, ASlaveAddr, AStructureID, AMsgID);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_ReadDeviceID(ushort ASlaveAddr,
                                                      ushort AMsgID)
        {
            // Device ID requests send NoneSpecified as the structure ID.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.DeviceID, ASlaveAddr, MC4AccessStructureID.NoneSpecified, AMsgID);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_ReadAllPackets(ushort ASlaveAddr,
                                                        MC4AccessStructureID AStructureID,
                                                        ushort AMsgID)
        {
            // Uses the same message type as MakeMessage_ReadPacketRange, with both range
            // parameters left at 0.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.RangeSend, ASlaveAddr, AStructureID, AMsgID);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_ReadPacketRange(ushort ASlaveAddr,
                                                         MC4AccessStructureID AStructureID,
                                                         ushort AMsgID,
                                                         byte APacketStartIndex,
                                                         byte APacketCount)
        {
            // The start index and count go in the first two parameter bytes. Both are bytes, so
            // each is at most 255.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.RangeSend, ASlaveAddr, AStructureID, AMsgID, APacketStartIndex, APacketCount);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_ReadPacketList(ushort ASlaveAddr,
                                                        MC4AccessStructureID AStructureID,
                                                        ushort AMsgID,
                                                        byte APacketIndex1 = 0,
                                                        byte APacketIndex2 = 0,
                                                        byte APacketIndex3 = 0,
                                                        byte APacketIndex4 = 0)
        {
            // Up to four packet indices fit in the parameter bytes, and unused ones stay 0.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.PacketsSend, ASlaveAddr, AStructureID, AMsgID, APacketIndex1, APacketIndex2, APacketIndex3, APacketIndex4);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_GetPacketCRCs(ushort ASlaveAddr,
                                                       MC4AccessStructureID AStructureID,
                                                       ushort AMsgID)
        {
            var ret = MakeDASProtocolMessage(MC4DASMessageType.StructCRC, ASlaveAddr, AStructureID, AMsgID);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_PrepareWriteStructure(ushort ASlaveAddr,
                                                               MC4AccessStructureID AStructureID,
                                                               ushort AMsgID)
        {
            var ret = MakeDASProtocolMessage(MC4DASMessageType.InitiateReceive, ASlaveAddr, AStructureID, AMsgID);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_WritePacket(ushort ASlaveAddr,
                                                     MC4AccessStructureID AStructureID,
                                                     ushort AMsgID,
                                                     byte APacketIndex,
                                                     byte[] APacketData)
        {
            // The length is cast to ushort, so only data up to 65535 bytes is described correctly;
            // longer arrays wrap.
            ushort packetbytelen = (ushort)APacketData.Length;
            var lenbytes = BitConverter.GetBytes(packetbytelen);
            // Example: 300 bytes of data gives length 0x012C, stored as param3 = 0x2C and param4 =
            // 0x01 on a little-endian host. Parameter 2 is always 0.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.PacketReceive, ASlaveAddr, AStructureID, AMsgID, APacketIndex, 0, lenbytes[0], lenbytes[1]);
            // The payload sits after the header CRC, so that CRC does not cover it. A 300-byte
            // payload makes a 322-byte frame.
            ret.AddRange(APacketData);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_WritePacketSync(ushort ASlaveAddr,
                                                     MC4AccessStructureID AStructureID,
                                                     ushort AMsgID,
                                                     byte APacketIndex,
                                                     byte[] APacketData)
        {
            ushort packetbytelen = (ushort)APacketData.Length;
            var lenbytes = BitConverter.GetBytes(packetbytelen);
            // Same layout as MakeMessage_WritePacket; only the message type differs.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.PacketReceiveSync, ASlaveAddr, AStructureID, AMsgID, APacketIndex, 0, lenbytes[0], lenbytes[1]);
            ret.AddRange(APacketData);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }


        public static byte[] MakeMessage_AcceptStructure(ushort ASlaveAddr,
                                                         MC4AccessStructureID AStructureID,
                                                         ushort AMsgID,
                                                         uint ACRC)
        {
            // The structure CRC fills the four parameter bytes in host byte order.
            var crcbytes = BitConverter.GetBytes(ACRC);
            var ret = MakeDASProtocolMessage(MC4DASMessageType.StructAccept, ASlaveAddr, AStructureID, AMsgID, crcbytes[0], crcbytes[1], crcbytes[2], crcbytes[3]);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_EraseROMImageBuffer(ushort ASlaveAddr,
                                                             ushort AMsgID)
        {
            // Erasing the image buffer names no structure, so NoneSpecified is sent.
            var ret = MakeDASProtocolMessage(MC4DASMessageType.EraseROM, ASlaveAddr, MC4AccessStructureID.NoneSpecified, AMsgID);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }

        public static byte[] MakeMessage_ActivateROMImage(ushort ASlaveAddr,
                                                          ushort AMsgID,
                                                          uint ACRC)
        {
            // The image CRC goes into the parameter bytes the same way as in
            // MakeMessage_AcceptStructure.
            var crcbytes = BitConverter.GetBytes(ACRC);
            var ret = MakeDASProtocolMessage(MC4DASMessageType.ActivateROM, ASlaveAddr, MC4AccessStructureID.NoneSpecified, AMsgID, crcbytes[0], crcbytes[1], crcbytes[2], crcbytes[3]);
            ret.AddRange(BitConverter.GetBytes(endmarker));
            return ret.ToArray();
        }
    }
}
