/*
 * Device-free tests of the core libraries: CRC-32 and target ID text, DAS register structures
 * split into packets and rebuilt from payloads, CRC comparisons that name mismatching packets or
 * blocks, the most-recently-used connection list, and serial settings helpers.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using MC4CommCore;
using MC4Core;
using MC4Data_Host;
using Xunit;

namespace MC4.Tests
{
    public class MC4CoreTests
    {
        [Fact]
        public void CRC32AndTargetIDString()
        {
            Assert.Equal(0xCBF43926u, CRC32.CalcCRC(Encoding.ASCII.GetBytes("123456789"), 9, 0xFFFFFFFF));
            // The length argument limits the CRC to the first nine bytes, so the trailing XYZ
            // changes nothing.
            Assert.Equal(0xCBF43926u, CRC32.CalcCRC(Encoding.ASCII.GetBytes("123456789XYZ"), 9, 0xFFFFFFFF));
            // The product code appears as four hex digits and the revision is padded to four
            // digits, then come an underscore and the table number.
            Assert.Equal("00A10002_3", new TargetDevice(0xA1, 2, 3).TargetIDString);
        }

        [Fact]
        public void DASPackets_FromRegistersAndBack()
        {
            var crcs = new DAS_ROMImageBufferCRCs();
            Assert.Equal(16, crcs.Packets.Count);
            // The 256 registers filled below are spread over 16 packets, and each packet payload
            // is at most 71 bytes.
            Assert.All(crcs.Packets, p => Assert.True(p.GeneratePayloadFromRegisters().Length <= 71));
            for (int i = 0; i < 256; i++) crcs.AllRegistersList[i].Value = 0x01020304u * (uint)i;

            var copy = new DAS_ROMImageBufferCRCs();
            for (int i = 0; i < 16; i++)
                Assert.Equal(crcs.Packets[i].Registers.Count, copy.Packets[i].PopulateRegistersFromPayloadExt(crcs.Packets[i].GeneratePayloadFromRegisters()));
            Assert.Equal(crcs.AsByteArray(), copy.AsByteArray());
            // A 10-byte payload fills only two registers of packet 0: the count stops where the
            // payload runs out.
            Assert.Equal(2, new DAS_ROMImageBufferCRCs().Packets[0].PopulateRegistersFromPayloadExt(new byte[10]));

            byte[] image = Enumerable.Range(0, DAS_ROM2KTransferBlock.BlockSize).Select(i => (byte)(i * 7)).ToArray();
            var block = new DAS_ROM2KTransferBlock();
            block.PopulateFromStream(new MemoryStream(image));
            Assert.All(block.Packets, p => Assert.True(p.GeneratePayloadFromRegisters().Length <= 71));
            Assert.Equal(image, block.AsByteArray());
            Assert.Equal(CRC32.CalcCRC(image, image.Length, 0xFFFFFFFF), block.CalculateCRC());

            var command = new DAS_CommandRegisters();
            command.AllRegistersList[0].Value = 0x2711;
            command.AllRegistersList[4].Value = 9;
            // Register 0 lands little-endian in bytes 0-1 and register 4 in bytes 8-9. So these
            // registers are 16 bits wide, and all ten bytes sit in one packet.
            Assert.Equal(new byte[] { 0x11, 0x27, 0, 0, 0, 0, 0, 0, 9, 0 }, Assert.Single(command.Packets).GeneratePayloadFromRegisters());
        }

        [Fact]
        public void DASCRCChecks_GiveMismatchedPacketsAndBlocks()
        {
            var block = new DAS_ROM2KTransferBlock();
            block.PopulateFromStream(new MemoryStream(Enumerable.Range(0, DAS_ROM2KTransferBlock.BlockSize).Select(i => (byte)i).ToArray()));
            // One CRC per packet payload, so every entry matches before one is altered.
            var devicecrcs = block.Packets.Select(p => { byte[] b = p.GeneratePayloadFromRegisters(); return CRC32.CalcCRC(b, b.Length, 0xFFFFFFFF); }).ToList();
            Assert.Empty(block.CheckPacketCRCs(devicecrcs));
            devicecrcs[2] ^= 1;
            // Flipping entry 2 reports packet 3, so CheckPacketCRCs gives 1-based packet numbers
            // as bytes. A list one entry short also reports the last packet's number.
            Assert.Equal(new byte[] { 3 }, block.CheckPacketCRCs(devicecrcs));
            Assert.Equal(new byte[] { 3, (byte)block.Packets.Count }, block.CheckPacketCRCs(devicecrcs.Take(block.Packets.Count - 1).ToList()));

            var crcs = new DAS_ROMImageBufferCRCs();
            var calculated = Enumerable.Repeat(0u, 256).ToList();
            calculated[7] = 1;
            crcs.AllRegistersList[200].Value = 5;
            // CheckROMImageBlockCRCs returns the 0-based indexes of differing entries: 7, where
            // only the calculated list holds 1, and 200, where only the register holds 5.
            Assert.Equal(new[] { 7, 200 }, crcs.CheckROMImageBlockCRCs(calculated));
        }

        [Fact]
        public void MRUList_NewestFirstNoDuplicateAtMostMaxItems()
        {
            var mru = new MRUConnectionsService { MaxItemCount = 2 };
            mru.AddToMRUList(ConnectionPortType.SerialCOM, "A", 9600, 8, "N", 1, 5, 1, 0);
            mru.AddToMRUList(ConnectionPortType.SerialCOM, "B", 9600, 8, "N", 1, 5, 2, 0);
            mru.AddToMRUList(ConnectionPortType.SerialCOM, "A", 9600, 8, "N", 1, 5, 3, 0);
            Assert.Equal(new[] { ("A", 3u), ("B", 2u) }, mru.Items.Select(x => (x.PortName, x.SerialNumber1)));
            mru.AddToMRUList(ConnectionPortType.SerialCOM, "A", 19200, 8, "N", 1, 5, 3, 0);
            // Re-adding A with a new serial number replaced the old A entry, but a new baud rate
            // makes a separate entry. With MaxItemCount 2, the older B entry falls off.
            Assert.Equal(new[] { ("A", 19200), ("A", 9600) }, mru.Items.Select(x => (x.PortName, x.BaudRate)));
        }

        [Fact]
        public void SerialConnectionParams_BaudIndexLettersAndText()
        {
            var serialparams = new SerialConnectionParams { PortName = "/dev/ttyS0", SlaveAddress = 7 };
            serialparams.SetBaudRateByIndex(9);
            Assert.Equal(115200, serialparams.BaudRate);
            serialparams.SetBaudRateByIndex(4);
            // Index 4 gives 9600. The unset data bits, parity letter and stop bits show as 8, N
            // and 1.
            Assert.Equal("/dev/ttyS0 9600,8,N,1", serialparams.ToString());
            Assert.Contains("Slave Address 7", serialparams.ToCOMStringAndAddress());
            Assert.Equal("NOEMS", string.Concat(new[] { Parity.None, Parity.Odd, Parity.Even, Parity.Mark, Parity.Space }.Select(SerialConnectionParams.ParityToLetter)));
            Assert.Equal(new[] { 1, 1.5, 2 }, new[] { StopBits.One, StopBits.OnePointFive, StopBits.Two }.Select(SerialConnectionParams.StopBitsToNumber));
        }
    }
}
