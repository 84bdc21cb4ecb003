using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MC4Core;

namespace MC4Data_Host
{
    /// <summary>
    /// One register of a device structure, 2 or 4 bytes wide, little-endian on the wire.
    /// </summary>
    public class DASRegister
    {
        public int Size;
        public uint Value;
    }

    /// <summary>
    /// The registers that one protocol packet carries.
    /// </summary>
    public class DASPacket
    {
        public List<DASRegister> Registers = new List<DASRegister>();

        /// <summary>
        /// Fills registers in order from the payload while whole registers remain, and returns how
        /// many it filled.
        /// </summary>
        public int PopulateRegistersFromPayloadExt(byte[] APayload)
        {
            int index = 0;
            int count = 0;
            foreach (DASRegister register in Registers)
            {
                if (index + register.Size > APayload.Length)
                    break;
                register.Value = (register.Size == 4) ? BitConverter.ToUInt32(APayload, index) : BitConverter.ToUInt16(APayload, index);
                index += register.Size;
                count++;
            }
            return count;
        }

        public byte[] GeneratePayloadFromRegisters()
        {
            var payload = new List<byte>();
            foreach (DASRegister register in Registers)
                payload.AddRange(BitConverter.GetBytes(register.Value).Take(register.Size));
            return payload.ToArray();
        }
    }

    /// <summary>
    /// A device structure: its registers, cut into packets of whole registers with at most 71
    /// data bytes each.
    /// </summary>
    public class DAS_Base
    {
        public const int MaxPacketDataBytes = 71;

        public List<DASPacket> Packets = new List<DASPacket>();
        public List<DASRegister> AllRegistersList = new List<DASRegister>();

        protected DAS_Base(int ARegisterCount, int ARegisterSize)
        {
            int perpacket = MaxPacketDataBytes / ARegisterSize;
            for (int i = 0; i < ARegisterCount; i++)
            {
                if (i % perpacket == 0)
                    Packets.Add(new DASPacket());
                var register = new DASRegister { Size = ARegisterSize };
                Packets[Packets.Count - 1].Registers.Add(register);
                AllRegistersList.Add(register);
            }
        }

        public byte[] AsByteArray()
        {
            return Packets.SelectMany(p => p.GeneratePayloadFromRegisters()).ToArray();
        }

        public uint CalculateCRC()
        {
            byte[] data = AsByteArray();
            return CRC32.CalcCRC(data, data.Length, 0xFFFFFFFF);
        }

        /// <summary>
        /// Gives the 1-based numbers of the packets whose payload CRC differs from the device's
        /// list; a packet the list does not reach counts as differing.
        /// </summary>
        public List<byte> CheckPacketCRCs(List<uint> ADeviceCRCs)
        {
            var mismatches = new List<byte>();
            for (int i = 0; i < Packets.Count; i++)
            {
                byte[] payload = Packets[i].GeneratePayloadFromRegisters();
                if (i >= ADeviceCRCs.Count || ADeviceCRCs[i] != CRC32.CalcCRC(payload, payload.Length, 0xFFFFFFFF))
                    mismatches.Add((byte)(i + 1));
            }
            return mismatches;
        }
    }

    /// <summary>
    /// The five command words: the command, then its four arguments.
    /// </summary>
    public class DAS_CommandRegisters : DAS_Base
    {
        public DAS_CommandRegisters() : base(5, 2)
        {
        }
    }

    /// <summary>
    /// The device's CRC of each 2 KB block of its 512 KB ROM image buffer.
    /// </summary>
    public class DAS_ROMImageBufferCRCs : DAS_Base
    {
        public const int BlockCount = 256;

        public DAS_ROMImageBufferCRCs() : base(BlockCount, 4)
        {
        }

        /// <summary>
        /// Gives the indexes of the blocks whose device CRC differs from the calculated one.
        /// </summary>
        public List<int> CheckROMImageBlockCRCs(List<uint> ACalculatedCRCs)
        {
            var mismatches = new List<int>();
            for (int i = 0; i < AllRegistersList.Count; i++)
                if (i >= ACalculatedCRCs.Count || AllRegistersList[i].Value != ACalculatedCRCs[i])
                    mismatches.Add(i);
            return mismatches;
        }
    }

    /// <summary>
    /// One 2 KB block of a ROM image, as 1024 16-bit registers.
    /// </summary>
    public class DAS_ROM2KTransferBlock : DAS_Base
    {
        public const int BlockSize = 2048;

        public DAS_ROM2KTransferBlock() : base(BlockSize / 2, 2)
        {
        }

        public void PopulateFromStream(Stream AStream)
        {
            var data = new byte[BlockSize];
            AStream.ReadExactly(data, 0, BlockSize);
            for (int i = 0; i < AllRegistersList.Count; i++)
                AllRegistersList[i].Value = BitConverter.ToUInt16(data, i * 2);
        }
    }
}
