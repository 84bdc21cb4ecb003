// Stand-in for the flow computer, the device on the far end of the serial line. It is not the
// device's firmware: it answers the frames that MC4ProtocolMessageHelper builds with replies that
// the MC4MsgResponse classes parse, each computed from what it was sent and what it holds (its
// identity from its arguments, a 512 KB ROM image buffer, and the structures written to it).
// It starts socat to make a pair of connected pseudo-terminals, opens one end and prints the
// other, the host's port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MC4Core;
using MC4Data_Host;
using MC4Device_Host;

namespace DeviceStandIn
{
    public class Program
    {
        const ushort BroadcastAddress = MC4CommProtocol.BroadcastAddress;
        const int ROMSize = 512 * 1024;
        const int GenericPacketSize = 70;

        ushort SlaveAddress = 1;
        ushort ProductCode = 0xA1;
        ushort RegisterTable = 3;
        uint Firmware = 1000;
        uint Serial1 = 1001, Serial2 = 2002;
        uint BaudIndex = 4;
        byte[] HeldData = new byte[0];
        readonly byte[] ROM = new byte[ROMSize];
        readonly Dictionary<ushort, byte[]> Structures = new Dictionary<ushort, byte[]>();
        readonly Dictionary<byte, byte[]> ReceivedPackets = new Dictionary<byte, byte[]>();
        SerialPort Port;

        public static void Main(string[] args)
        {
            var device = new Program();
            string link = "/tmp/mc4";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--link": link = value; break;
                    case "--address": device.SlaveAddress = (ushort)ParseNumber(value); break;
                    case "--product": device.ProductCode = (ushort)ParseNumber(value); break;
                    case "--table": device.RegisterTable = (ushort)ParseNumber(value); break;
                    case "--firmware": device.Firmware = ParseNumber(value); break;
                    case "--serial1": device.Serial1 = ParseNumber(value); break;
                    case "--serial2": device.Serial2 = ParseNumber(value); break;
                    case "--baud-index": device.BaudIndex = ParseNumber(value); break;
                    case "--data": device.HeldData = File.ReadAllBytes(value); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            device.Run(link);
        }

        static uint ParseNumber(string AText)
        {
            return AText.StartsWith("0x") ? uint.Parse(AText.Substring(2), NumberStyles.HexNumber) : uint.Parse(AText);
        }

        void Run(string ALink)
        {
            string hostport = ALink + "-host", deviceport = ALink + "-dev";
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={hostport} pty,raw,echo=0,link={deviceport}");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (!socat.HasExited) socat.Kill(); };
            while (!File.Exists(hostport) || !File.Exists(deviceport))
            {
                if (socat.HasExited) throw new Exception("socat stopped");
                Thread.Sleep(20);
            }
            Port = new SerialPort(deviceport, 9600, Parity.None, 8, StopBits.One);
            Port.Open();
            Console.WriteLine($"Device at slave address {SlaveAddress}, product code 0x{ProductCode:X}, register table {RegisterTable}, firmware {Firmware}");
            Console.WriteLine("Host port: " + hostport);

            var buffer = new List<byte>();
            var chunk = new byte[4096];
            while (true)
            {
                int count = Port.BaseStream.Read(chunk, 0, chunk.Length);
                buffer.AddRange(chunk.Take(count));
                while (TakeFrame(buffer, out byte[] frame))
                    Answer(frame);
            }
        }

        /// <summary>
        /// Cuts the next whole frame from the front of the buffer: a 14-byte header and its CRC,
        /// the payload a packet write carries, then the end marker. Bytes before a valid header
        /// (such as padding zeros) are dropped.
        /// </summary>
        static bool TakeFrame(List<byte> ABuffer, out byte[] AFrame)
        {
            AFrame = null;
            while (ABuffer.Count >= 18)
            {
                byte[] header = ABuffer.Take(18).ToArray();
                bool valid = header[1] == 0xDE && header[2] == 0xCA && header[3] == 0xFA &&
                             CRC32.CalcCRC(header, 14, 0xFFFFFFFF) == BitConverter.ToUInt32(header, 14);
                if (!valid)
                {
                    ABuffer.RemoveAt(0);
                    continue;
                }
                var type = (MC4DASMessageType)BitConverter.ToUInt32(header, 0);
                int payloadsize = (type == MC4DASMessageType.PacketReceive || type == MC4DASMessageType.PacketReceiveSync) ? BitConverter.ToUInt16(header, 12) : 0;
                int length = 18 + payloadsize + 4;
                if (ABuffer.Count < length)
                    return false;
                AFrame = ABuffer.Take(length).ToArray();
                ABuffer.RemoveRange(0, length);
                return true;
            }
            return false;
        }

        void Answer(byte[] AFrame)
        {
            var type = (MC4DASMessageType)BitConverter.ToUInt32(AFrame, 0);
            ushort address = BitConverter.ToUInt16(AFrame, 4);
            ushort structure = BitConverter.ToUInt16(AFrame, 6);
            ushort msgid = BitConverter.ToUInt16(AFrame, 8);
            byte[] param = AFrame.Skip(10).Take(4).ToArray();
            if (address != SlaveAddress && address != BroadcastAddress)
                return;

            switch (type)
            {
                case MC4DASMessageType.DeviceID:
                    var id = new List<byte>();
                    id.AddRange(BitConverter.GetBytes(ProductCode));
                    id.AddRange(BitConverter.GetBytes(RegisterTable));
                    id.AddRange(BitConverter.GetBytes(CRC32.CalcCRC(ROM, ROM.Length, 0xFFFFFFFF)));
                    id.AddRange(new byte[8]);
                    id.AddRange(BitConverter.GetBytes(Firmware));
                    id.AddRange(BitConverter.GetBytes(Serial1));
                    id.AddRange(BitConverter.GetBytes(Serial2));
                    id.AddRange(BitConverter.GetBytes((ushort)0));
                    id.AddRange(BitConverter.GetBytes((ushort)0));
                    id.AddRange(BitConverter.GetBytes(BaudIndex));
                    id.AddRange(new byte[4]);
                    Reply(type, structure, msgid, 0, 0, id.ToArray());
                    break;
                case MC4DASMessageType.InitiateSend:
                    Reply(type, structure, msgid, 0, (byte)PacketsOf(structure).Count);
                    break;
                case MC4DASMessageType.RangeSend:
                    var packets = PacketsOf(structure);
                    int first = Math.Max((int)param[0], 1);
                    int last = (param[1] == 0) ? packets.Count : Math.Min(packets.Count, first + param[1] - 1);
                    for (int i = first; i <= last; i++)
                        Reply(type, structure, msgid, (byte)i, (byte)packets.Count, packets[i - 1]);
                    break;
                case MC4DASMessageType.PacketsSend:
                    packets = PacketsOf(structure);
                    foreach (byte index in param.Where(x => x != 0 && x <= packets.Count))
                        Reply(type, structure, msgid, index, (byte)packets.Count, packets[index - 1]);
                    break;
                case MC4DASMessageType.InitiateReceive:
                    ReceivedPackets.Clear();
                    Reply(type, structure, msgid, 0, (byte)PacketsOf(structure).Count);
                    break;
                case MC4DASMessageType.PacketReceive:
                case MC4DASMessageType.PacketReceiveSync:
                    ReceivedPackets[param[0]] = AFrame.Skip(18).Take(AFrame.Length - 22).ToArray();
                    Reply(type, structure, msgid, param[0], 0);
                    break;
                case MC4DASMessageType.StructCRC:
                    int expected = PacketsOf(structure).Count;
                    var crcs = new List<byte>();
                    for (byte i = 1; i <= expected; i++)
                        crcs.AddRange(BitConverter.GetBytes(ReceivedPackets.TryGetValue(i, out byte[] p) ? CRC32.CalcCRC(p, p.Length, 0xFFFFFFFF) : 0u));
                    Reply(type, structure, msgid, 0, (byte)expected, crcs.ToArray());
                    break;
                case MC4DASMessageType.StructAccept:
                    expected = PacketsOf(structure).Count;
                    byte[] data = Enumerable.Range(1, expected).SelectMany(i => ReceivedPackets.TryGetValue((byte)i, out byte[] q) ? q : new byte[0]).ToArray();
                    uint crc = BitConverter.ToUInt32(param, 0);
                    if (CRC32.CalcCRC(data, data.Length, 0xFFFFFFFF) != crc)
                    {
                        Console.WriteLine($"StructAccept [{structure:X4}]: CRC {crc:X8} does not match the packets received");
                        break;
                    }
                    TakeStructure(structure, data);
                    Reply(type, structure, msgid, 0, (byte)expected);
                    break;
                case MC4DASMessageType.EraseROM:
                    Array.Clear(ROM);
                    Console.WriteLine("EraseROM: ROM image buffer cleared");
                    Reply(type, structure, msgid, 0, 0);
                    break;
                case MC4DASMessageType.ActivateROM:
                    uint sent = BitConverter.ToUInt32(param, 0);
                    uint trailer = BitConverter.ToUInt32(ROM, ROMSize - 4);
                    Console.WriteLine($"ActivateROM: CRC {sent:X8} " + (sent == trailer ? "matches" : $"does not match {trailer:X8},") + " the image trailer");
                    break;
            }
        }

        static bool IsROMBlock(ushort AStructure, out int ABlock)
        {
            ABlock = AStructure - (int)MC4AccessStructureID.ROMImageBlock00;
            return ABlock >= 0 && ABlock < DAS_ROMImageBufferCRCs.BlockCount;
        }

        /// <summary>
        /// The payloads of a structure's packets, laid out as the host's DAS classes lay them out.
        /// </summary>
        List<byte[]> PacketsOf(ushort AStructure)
        {
            DAS_Base das = null;
            if (AStructure == (ushort)MC4AccessStructureID.ROMImageCRCList)
            {
                var crcs = new DAS_ROMImageBufferCRCs();
                for (int i = 0; i < DAS_ROMImageBufferCRCs.BlockCount; i++)
                    crcs.AllRegistersList[i].Value = BlockOf(i).CalculateCRC();
                das = crcs;
            }
            else if (IsROMBlock(AStructure, out int block))
                das = BlockOf(block);
            else if (AStructure == (ushort)MC4AccessStructureID.CommandRegisters)
            {
                das = new DAS_CommandRegisters();
                if (Structures.TryGetValue(AStructure, out byte[] stored))
                    das.Packets[0].PopulateRegistersFromPayloadExt(stored);
            }
            if (das != null)
                return das.Packets.Select(p => p.GeneratePayloadFromRegisters()).ToList();

            byte[] data = Structures.TryGetValue(AStructure, out byte[] held) ? held : HeldData;
            return data.Chunk(GenericPacketSize).ToList();
        }

        DAS_ROM2KTransferBlock BlockOf(int ABlock)
        {
            var block = new DAS_ROM2KTransferBlock();
            block.PopulateFromStream(new MemoryStream(ROM, ABlock * DAS_ROM2KTransferBlock.BlockSize, DAS_ROM2KTransferBlock.BlockSize));
            return block;
        }

        void TakeStructure(ushort AStructure, byte[] AData)
        {
            if (IsROMBlock(AStructure, out int block))
            {
                Array.Copy(AData, 0, ROM, block * DAS_ROM2KTransferBlock.BlockSize, DAS_ROM2KTransferBlock.BlockSize);
                Console.WriteLine($"ROM block {block} written");
                return;
            }
            Structures[AStructure] = AData;
            if (AStructure == (ushort)MC4AccessStructureID.CommandRegisters)
            {
                var words = Enumerable.Range(0, 5).Select(i => BitConverter.ToUInt16(AData, i * 2)).ToArray();
                Console.WriteLine($"Command {(MC4DeviceCommandType)words[0]} (0x{words[0]:X4}) arguments {words[1]}, {words[2]}, {words[3]}, {words[4]}");
            }
        }

        void Reply(MC4DASMessageType AType, ushort AStructure, ushort AMsgID, byte AParam1, byte AParam2, byte[] APayload = null)
        {
            byte[] frame = MakeReply(AType, SlaveAddress, AStructure, AMsgID, AParam1, AParam2, APayload ?? new byte[0]);
            Port.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Header (type, slave address, structure, message ID, Param1..Param4 with the payload
        /// size in Param3/Param4), payload, CRC over all before it, end marker.
        /// </summary>
        public static byte[] MakeReply(MC4DASMessageType AType, ushort ASlave, ushort AStructure, ushort AMsgID, byte AParam1, byte AParam2, byte[] APayload)
        {
            var frame = new List<byte>();
            frame.AddRange(BitConverter.GetBytes((uint)AType));
            frame.AddRange(BitConverter.GetBytes(ASlave));
            frame.AddRange(BitConverter.GetBytes(AStructure));
            frame.AddRange(BitConverter.GetBytes(AMsgID));
            frame.Add(AParam1);
            frame.Add(AParam2);
            frame.AddRange(BitConverter.GetBytes((ushort)APayload.Length));
            frame.AddRange(APayload);
            frame.AddRange(BitConverter.GetBytes(CRC32.CalcCRC(frame.ToArray(), frame.Count, 0xFFFFFFFF)));
            frame.AddRange(new byte[] { 0x00, 0xCE, 0xFA, 0xEF });
            return frame.ToArray();
        }
    }
}
