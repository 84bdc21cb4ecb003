/*
 * Tests of the host side of the MC4 serial protocol: request framing, cutting replies out of a
 * noisy byte stream, progress and comm-status messages sent through the DevExpress Messenger,
 * device command words, assorted extension methods, and MC4CommProtocol over a socat
 * pseudo-terminal pair. For the socat tests, WithFarEnd opens the protocol on one end and lets the
 * test act as the device on the other. The test reads each request, takes its message ID, and
 * answers with replies built by DeviceStandIn's Program.MakeReply, choosing each reply's ID,
 * structure and CRC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DeviceStandIn;
using MC4CommCore;
using MC4Core;
using MC4Device_Host;
using MC4Device_Host.ExtensionMethods_Byte;
using MC4Device_Host.ExtensionMethods_Enum;
using MC4Device_Host.ExtensionMethods_Generics;
using MC4Device_Host.ExtensionMethods_Object;
using MC4Device_Host.ExtensionMethods_Observable;
using MC4Device_Host.ExtensionMethods_Task;
using Xunit;

namespace MC4.Tests
{
    public class ProtocolTests
    {
        static readonly byte[] EndMarker = { 0x00, 0xCE, 0xFA, 0xEF };

        [Fact]
        public void MakeMessage_HeaderCRCPayloadEndMarker()
        {
            byte[] id = MC4ProtocolMessageHelper.MakeMessage_ReadDeviceID(5, 0x1234);
            // Header layout: a 4-byte message type, the slave address in bytes 4-5, a 2-byte
            // structure ID at 6, a 2-byte message ID at 8 (0x1234 as 34 12), and 4 bytes at 10
            // whose use depends on the message. The CRC of these 14 bytes follows at 14.
            Assert.Equal(new byte[] { 0x00, 0xDE, 0xCA, 0xFA, 5, 0, 0, 0, 0x34, 0x12, 0, 0, 0, 0 }, id.Take(14));
            Assert.Equal(CRC32.CalcCRC(id, 14, 0xFFFFFFFF), BitConverter.ToUInt32(id, 14));
            Assert.Equal(EndMarker, id.Skip(18));

            byte[] write = MC4ProtocolMessageHelper.MakeMessage_WritePacket(5, MC4AccessStructureID.CommandRegisters, 7, 3, new byte[] { 1, 2, 3 });
            Assert.Equal(MC4DASMessageType.PacketReceive, (MC4DASMessageType)BitConverter.ToUInt32(write, 0));
            Assert.Equal((ushort)MC4AccessStructureID.CommandRegisters, BitConverter.ToUInt16(write, 6));
            Assert.Equal(new byte[] { 3, 0, 3, 0 }, write.Skip(10).Take(4));
            // The CRC covers only the 14 header bytes. The payload follows it, before the end
            // marker.
            Assert.Equal(CRC32.CalcCRC(write, 14, 0xFFFFFFFF), BitConverter.ToUInt32(write, 14));
            Assert.Equal(new byte[] { 1, 2, 3 }.Concat(EndMarker), write.Skip(18));

            byte[] accept = MC4ProtocolMessageHelper.MakeMessage_AcceptStructure(5, MC4AccessStructureID.CommandRegisters, 8, 0xA1B2C3D4);
            Assert.Equal(new byte[] { 0xD4, 0xC3, 0xB2, 0xA1 }, accept.Skip(10).Take(4));
            byte[] list = MC4ProtocolMessageHelper.MakeMessage_ReadPacketList(5, MC4AccessStructureID.ROMImageCRCList, 9, 1, 2);
            // ReadPacketList puts its two arguments in single bytes at 10 and 11, leaving 12 and
            // 13 zero.
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, list.Skip(10).Take(4));
        }

        [Fact]
        public void ExtractMessageResponses_CutsRepliesOutOfNoise()
        {
            var payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes((ushort)0xA1));
            payload.AddRange(BitConverter.GetBytes((ushort)3));
            payload.AddRange(new byte[12]);
            foreach (uint value in new uint[] { 1234, 777, 888 }) payload.AddRange(BitConverter.GetBytes(value));
            payload.AddRange(BitConverter.GetBytes((ushort)0x8003));
            payload.AddRange(BitConverter.GetBytes((ushort)0x0102));
            // Device ID payload: product code and table version as 16-bit words, 12 zero bytes,
            // firmware and two serial numbers as 32-bit values, then two 16-bit words and a 32-bit
            // value read back as ActiveBaud.
            payload.AddRange(BitConverter.GetBytes(4u));
            byte[] id = Program.MakeReply(MC4DASMessageType.DeviceID, 5, 0, 1, 0, 0, payload.ToArray());
            byte[] crcs = Program.MakeReply(MC4DASMessageType.StructCRC, 5, 0xCE00, 2, 0, 2, BitConverter.GetBytes(0x11111111u).Concat(BitConverter.GetBytes(0x22222222u)).ToArray());
            byte[] bad = Program.MakeReply(MC4DASMessageType.InitiateSend, 5, 0xCE00, 3, 0, 4, new byte[0]);
            // Changing a header byte after MakeReply computed the CRC keeps the reply extractable,
            // but it is marked CRCValid false.
            bad[11] = 5;
            // The junk before, between and after the replies includes single bytes that also occur
            // in markers, so extraction must not start a message on them.
            byte[] stream = new byte[] { 1, 2, 0xCE }.Concat(id).Concat(new byte[] { 0xDE, 0 }).Concat(crcs).Concat(bad).Concat(new byte[] { 9 }).ToArray();

            IList<MC4MsgResponse> responses = stream.ToObservable().ExtractMessageResponses().ToList().Wait();
            Assert.Equal(3, responses.Count);
            var deviceid = Assert.IsType<MC4MsgResponse_DeviceID>(responses[0]);
            Assert.True(deviceid.CRCValid);
            Assert.Equal((5, 0xA1, 3, 1234u, 777u, 888u), (deviceid.SlaveAddress, deviceid.ProductCode, deviceid.RegisterTableVersion, deviceid.FirmwareVersion, deviceid.SerialNumber1, deviceid.SerialNumber2));
            // The word 0x8003 yields ROM bank 1 and port 3: the bank comes from its high end and
            // the port from its low end.
            Assert.Equal((1, 3, 0x0102, 4u), (deviceid.ActiveROMBankID, deviceid.ActivePortID, deviceid.ActivePortSettings, deviceid.ActiveBaud));
            var crclist = Assert.IsType<MC4MsgResponse_StructCRC>(responses[1]);
            Assert.Equal(new uint[] { 0x11111111, 0x22222222 }, crclist.CRCList);
            Assert.False(Assert.IsType<MC4MsgResponse_InitiateSend>(responses[2]).CRCValid);
            Assert.Equal(3, stream.ToObservable().ExtractMessageMarkers().Count().Wait());
        }

        [Fact]
        public void ProgressAndCommStatusMessages()
        {
            var progress = new List<int>();
            var status = new List<BaseDeviceProxyCommEventMessage>();
            Messenger.Default.Register<ProtocolProgressEventMessage>(this, m => { if (m.Message == "ProgressTest") progress.Add((int)m.Param1); });
            // Messenger.Default is shared by the whole process, so both handlers keep only
            // messages tagged ProgressTest.
            Messenger.Default.Register<BaseDeviceProxyCommEventMessage>(this, m => { if (m.Msg.StartsWith("ProgressTest")) status.Add(m); });

            ProtocolProgressService.ProgressInitialize("ProgressTest");
            ProtocolProgressService.ProgressUpdateTotalSteps("ProgressTest", 8);
            ProtocolProgressService.ProgressStep("ProgressTest", 3);
            ProtocolProgressService.ProgressIncTotalSteps("ProgressTest", 2);
            ProtocolProgressService.ProgressStep("ProgressTest", 100);
            ProtocolProgressService.ProgressStep("ProgressTest", -50);
            ProtocolProgressService.ProgressFinalize("ProgressTest");
            // Trace with total 8: start and the new total give 0, step 3 gives 37.5 shown as 38,
            // and raising the total to 10 gives 30. Step 100 caps at 100, step -50 floors at 0,
            // and finishing gives 0.
            Assert.Equal(new[] { 0, 0, 38, 30, 100, 0, 0 }, progress);
            Assert.False(ProtocolProgressService.InProgress);

            var proxy = new BaseDeviceProxy();
            proxy.DoCommStatus("ProgressTest status");
            proxy.DoCommProgress("ProgressTest no total", 1);
            proxy.DoCommProgress("ProgressTest block", 2, 5);
            // DoCommProgress without a total publishes nothing. The status message carries null
            // arguments, and the block progress carries 2 and 5.
            Assert.Equal(new[] { (BaseDeviceProxyCommEventMessageType.CommStatus, "ProgressTest status", (object)null, (object)null),
                                 (BaseDeviceProxyCommEventMessageType.CommProgress, "ProgressTest block", 2, 5) },
                         status.Select(m => (m.MsgType, m.Msg, m.Argument1, m.Argument2)));
        }

        [Fact]
        public void DevCommandWords()
        {
            var command = new MC4DevCommand(MC4DeviceCommandType.SetRealDate, 7, 9);
            // SetRealDate's command word 0x2711 fills Argument1, the given values follow, and
            // unused arguments are 0.
            Assert.Equal(new ushort[] { 0x2711, 7, 9, 0, 0 }, new[] { command.Argument1, command.Argument2, command.Argument3, command.Argument4, command.Argument5 });
            command = new MC4DevCommand(MC4DeviceCommandType.SoftReset, 1, 2, 3, 4, 5);
            Assert.Equal(MC4DeviceCommandType.SoftReset, command.Command);
            // With five values, only the first four fit after the command word, in Argument2 to
            // Argument5.
            Assert.Equal(new ushort[] { 1, 2, 3, 4 }, new[] { command.Argument2, command.Argument3, command.Argument4, command.Argument5 });
        }

        [Fact]
        public async Task ExtensionMethods()
        {
            Assert.Equal("Unable to open communication channel", CommChannelResult.OpenException.GetEnumDescription());
            Assert.Equal("Triggered", AbortFlagStates.Triggered.GetEnumDescription());
            Assert.Equal("no field info!", ((AbortFlagStates)42).GetEnumDescription());
            // Next of ProgressEnd gives ProgressStart; a plain int throws ArgumentException.
            Assert.Equal(ProtocolProgressEventMessageType.ProgressStart, ProtocolProgressEventMessageType.ProgressEnd.Next());
            Assert.Throws<ArgumentException>(() => 3.Next());

            Assert.Equal(5, await Task.FromResult(5).TimeoutAfter(TimeSpan.FromSeconds(1)));
            // A task slower than the timeout throws TimeoutException, while a task that fails in
            // time rethrows its own exception unchanged.
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(2000).ContinueWith(t => 1).TimeoutAfter(TimeSpan.FromMilliseconds(20)));
            await Assert.ThrowsAsync<InvalidDataException>(() => Task.FromException<int>(new InvalidDataException()).TimeoutAfter(TimeSpan.FromSeconds(1)));

            Assert.True(((int[])null).IsNullOrEmpty() && new List<int>().IsNullOrEmpty() && !new[] { 1 }.IsNullOrEmpty());
            // Interleve alternates the two sequences and stops when the shorter one runs out, so 3
            // is left out.
            Assert.Equal(new[] { 1, 4, 2, 5 }, new[] { 1, 2, 3 }.Interleve(new[] { 4, 5 }));
            Assert.True(3.In(1, 2, 3) && !3.In());

            byte[] bytes = { 0x0A, 0xFF, 0x10 };
            Assert.Equal(new byte[] { 0x10, 0xFF, 0x0A }, bytes.Reversed());
            Assert.Equal("0A FF 10", bytes.ToByteString());
            string path = Path.GetTempFileName();
            bytes.WriteToFile(path);
            Assert.Equal(bytes, File.ReadAllBytes(path));
            File.Delete(path);

            // GetCurrentExecutingMethodName names the method that calls it, as Class.Method
            // followed by its caller, hence the small wrapper.
            Assert.StartsWith("ProtocolTests.MethodNameProbe, caller: ", MethodNameProbe());
        }

        private string MethodNameProbe() => this.GetCurrentExecutingMethodName();

        /// <summary>
        /// The protocol on one end of a socat link, the test as the device on the other.
        /// </summary>
        private static async Task WithFarEnd(Func<MC4CommProtocol, SerialPort, Task> ATest)
        {
            using var link = new SocatLink();
            var channel = new SerialCommChannel();
            var protocol = new MC4CommProtocol { DeviceCommandTimeout = 1000 };
            protocol.Initialize(channel);
            // Only PortName is set, so the other serial settings stay at their defaults.
            Assert.Equal(CommChannelResult.Success, await channel.OpenAsync(new SerialConnectionParams { PortName = link.HostPort }));
            // The 5-second read timeout makes a missing request fail the test instead of hanging
            // it.
            using var far = new SerialPort(link.FarPort) { ReadTimeout = 5000 };
            far.Open();
            try
            {
                await ATest(protocol, far);
            }
            finally
            {
                // The channel is closed and the protocol disposed here. far, and then the socat
                // link, are disposed afterwards, when the method's using scope ends.
                await channel.CloseAsync();
                protocol.Dispose();
            }
        }

        internal static ushort ReadRequestID(SerialPort AFar)
        {
            // 22 bytes is a request with no payload: the 14-byte header, the 4-byte CRC and the
            // end marker. The message ID sits at offset 8.
            var request = new byte[22];
            AFar.BaseStream.ReadExactly(request, 0, request.Length);
            return BitConverter.ToUInt16(request, 8);
        }

        private static void ReplyCount(SerialPort AFar, ushort AStructure, ushort AMsgID, byte ACount, bool ABreakCRC = false)
        {
            byte[] reply = Program.MakeReply(MC4DASMessageType.InitiateSend, 5, AStructure, AMsgID, 0, ACount, new byte[0]);
            // Byte 16 lies inside the header CRC at 14 to 17, so flipping it makes the reply fail
            // its CRC check.
            if (ABreakCRC) reply[16] ^= 0xFF;
            AFar.Write(reply, 0, reply.Length);
        }

        [Fact]
        public Task Protocol_TakesOnlyValidRepliesForItsMessageAndStructure() => WithFarEnd(async (protocol, far) =>
        {
            const ushort store = (ushort)MC4AccessStructureID.DeviceDataStore;
            var call = protocol.PrepareReadStructure(MC4AccessStructureID.DeviceDataStore);
            ushort msgid = ReadRequestID(far);
            ReplyCount(far, store, msgid, 9, ABreakCRC: true);
            ReplyCount(far, store, (ushort)(msgid + 1), 8);
            ReplyCount(far, store, msgid, 4);
            // The corrupted reply and the one for the next message ID are both skipped. The third
            // reply, valid and for this message, gives the count 4.
            Assert.Equal(4, (await call).TotalPacketCount);

            call = protocol.PrepareReadStructure(MC4AccessStructureID.DeviceDataStore);
            ReplyCount(far, (ushort)MC4AccessStructureID.CommandRegisters, ReadRequestID(far), 4);
            // A reply with the right message ID but another structure fails the call instead of
            // being skipped.
            await Assert.ThrowsAsync<StructureIDMismatchException>(() => call);

            call = protocol.PrepareReadStructure(MC4AccessStructureID.DeviceDataStore);
            ReplyCount(far, store, (ushort)(ReadRequestID(far) + 7), 4);
            // No reply carries this message's ID, so the call ends in
            // ProtocolResponseNotReceivedException.
            await Assert.ThrowsAsync<ProtocolResponseNotReceivedException>(() => call);
        });

        [Fact]
        public Task Protocol_AbortFailsPendingAndLaterCallsUntilReset() => WithFarEnd(async (protocol, far) =>
        {
            var call = protocol.PrepareReadStructure(MC4AccessStructureID.DeviceDataStore);
            ReadRequestID(far);
            protocol.Abort();
            await Assert.ThrowsAsync<OperationCanceledException>(() => call);
            // Abort fails the pending call and also a new call made afterwards.
            await Assert.ThrowsAsync<OperationCanceledException>(() => protocol.ReadDeviceID());

            protocol.ResetAbortFlag();
            call = protocol.PrepareReadStructure(MC4AccessStructureID.DeviceDataStore);
            ReplyCount(far, (ushort)MC4AccessStructureID.DeviceDataStore, ReadRequestID(far), 2);
            // After ResetAbortFlag, a normal exchange succeeds again.
            Assert.Equal(2, (await call).TotalPacketCount);
        });
    }
}
