using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using DeviceStandIn;
using MC4CommCore;
using MC4Core;
using MC4Data_Host;
using MC4Device_Host;
using Xunit;

namespace MC4.Tests
{
    /// <summary>
    /// Shares one StandInFixture among all classes marked [Collection("Device")], so what the
    /// fixture's device holds, such as its ROM image, carries over from test to test.
    /// </summary>
    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<StandInFixture> { }

    /// <summary>
    /// Connecting, identifying, structure reads, commands, ROM upload and abort through
    /// MC4DeviceCore and MC4DeviceCoreService, over a socat link to the device stand-in.
    /// </summary>
    [Collection("Device")]
    public class DeviceTests : IAsyncLifetime
    {
        private readonly StandInFixture _device;
        /// <summary>
        /// Every test drives this core. SerialParameters that a test changes, such as address 9 or
        /// a raw link port, stay until the next InitializeAsync sets them again.
        /// </summary>
        private readonly MC4DeviceCore _core = MC4DeviceCoreService.DeviceCore;

        public DeviceTests(StandInFixture ADevice)
        {
            _device = ADevice;
        }

        private SerialConnectionParams Params(ushort AAddress = StandInFixture.Address, string APort = null)
        {
            return new SerialConnectionParams
            {
                PortName = APort ?? _device.HostPort, SlaveAddress = AAddress,
                DeviceCommandTimeout = 500, DeviceCommandRetries = 1, AggregateOperationRetries = 0
            };
        }

        /// <summary>
        /// One request per attempt, and one more attempt after a failed one.
        /// </summary>
        private SerialConnectionParams RetryParams(string APort)
        {
            var serialparams = Params(APort: APort);
            // The shorter timeout keeps the deliberately unanswered first attempt brief, and with
            // DeviceCommandRetries 0 any second request must come from AggregateOperationRetries.
            serialparams.DeviceCommandTimeout = 200;
            serialparams.DeviceCommandRetries = 0;
            serialparams.AggregateOperationRetries = 1;
            return serialparams;
        }

        /// <summary>
        /// The test as the device on a raw socat link: the first AUnanswered requests get no reply,
        /// the next gets serial 4242 at slave address 5 with active baud index 5. Returns what the
        /// host showed on standard error.
        /// </summary>
        private static async Task<string> WithDeviceOnRawLink(int AUnanswered, Func<string, Task> AHost)
        {
            using var link = new SocatLink();
            using var far = new SerialPort(link.FarPort) { ReadTimeout = 10000 };
            far.Open();
            var payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes((ushort)0xA1));
            payload.AddRange(BitConverter.GetBytes((ushort)3));
            payload.AddRange(new byte[12]);
            foreach (uint value in new uint[] { 1234, 4242, 0, 0, 5 }) payload.AddRange(BitConverter.GetBytes(value));
            var device = Task.Run(() =>
            {
                // Each unanswered request is read and dropped, so the host's attempt for it times
                // out; the request after them is answered with its own message ID.
                for (int i = 0; i < AUnanswered; i++) ProtocolTests.ReadRequestID(far);
                byte[] reply = Program.MakeReply(MC4DASMessageType.DeviceID, StandInFixture.Address, 0, ProtocolTests.ReadRequestID(far), 0, 0, payload.ToArray());
                far.Write(reply, 0, reply.Length);
            });
            // The host runs while the task answers. Awaiting the task afterwards lets a failure
            // there, such as the 10-second read timeout on the far port, fail the test.
            string errors = await StdErr.Capture(() => AHost(link.HostPort));
            await device;
            return errors;
        }

        /// <summary>
        /// Restores what tests change: AbortFailsCommandsUntilReset sets the abort flag,
        /// ActivateUploadedImage turns streaming off, CheckDeviceConnection_ErrorDialogs empties
        /// SupportedTargets, and several tests repoint SerialParameters.
        /// </summary>
        public async Task InitializeAsync()
        {
            MC4DeviceCoreService.ResetAbort();
            UserOptionsHostService.Default.UserSettings.UsePacketStreaming = true;
            TargetPlatformService.Default.SupportedTargets.Clear();
            TargetPlatformService.Default.SupportedTargets.Add(new TargetDevice(0xA1, 1, 3));
            GlobalsRegistry.Default.Register(Params());
            _core.SerialParameters = Params();
            await _core.ConnectToDeviceAsync(false);
        }

        public async Task DisposeAsync()
        {
            await _core.DisconnectDeviceAsync();
        }

        /// <summary>
        /// A 512 KB image: zeros but for a few blocks of data and the trailer of length and CRC.
        /// </summary>
        private static byte[] MakeImage(int ASeed)
        {
            var image = new byte[512 * 1024];
            // Fills 3000 random bytes from the start of block ASeed, so seed 3 changes block 3 and
            // any block those bytes reach, while the other data blocks stay zero.
            new Random(ASeed).NextBytes(image.AsSpan(DAS_ROM2KTransferBlock.BlockSize * ASeed, 3000));
            // The last 8 bytes form the trailer. For 524288 bytes the length is 524280, written at
            // offset 524280, and the CRC of bytes 0 to 524279 follows at 524284.
            int length = image.Length - 8;
            BitConverter.GetBytes((uint)length).CopyTo(image, length);
            BitConverter.GetBytes(CRC32.CalcCRC(image, length, 0xFFFFFFFF)).CopyTo(image, length + 4);
            return image;
        }

        [Fact]
        public async Task ConnectAndDisconnect()
        {
            // Disconnects first because InitializeAsync has already connected.
            await _core.DisconnectDeviceAsync();
            Assert.False(_core.IsConnected);
            await _core.ConnectToDeviceAsync(true);
            Assert.True(_core.IsConnected);
            // After ConnectToDeviceAsync(true), the device's identity is in DeviceIDResponse, and
            // the fixture's device reports serial 777.
            Assert.Equal(777u, _core.DeviceIDResponse.SerialNumber1);
            await _core.DisconnectDeviceAsync();
            Assert.False(_core.IsConnected);

            _core.SerialParameters = Params(APort: "/nonexistent/mc4port");
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => _core.ConnectToDeviceAsync(false));
            Assert.StartsWith("Unable to open communication channel: ", failure.Message);
            _core.SerialParameters = Params(APort: " ");
            await Assert.ThrowsAsync<ArgumentException>(() => _core.ConnectToDeviceAsync(false));
        }

        [Fact]
        public async Task IdentifyTheDevice()
        {
            Assert.True(await _core.GetDeviceIdentificationAsync());
            Assert.Equal((0xA1, 3, 1234u), (_core.DeviceIDResponse.ProductCode, _core.DeviceIDResponse.RegisterTableVersion, _core.DeviceIDResponse.FirmwareVersion));

            _core.SerialParameters = Params(9);
            await Assert.ThrowsAsync<ProtocolResponseNotReceivedException>(() => _core.GetDeviceIdentificationAsync());
            // Cleared so that the checks after the broadcast can pass only on a response the
            // broadcast returned.
            _core.DeviceIDResponse = null;
            Assert.True(await _core.GetDeviceIdentificationBroadcastAsync());
            Assert.Equal(StandInFixture.Address, _core.DeviceIDResponse.SlaveAddress);

            _core.SerialParameters = Params(9);
            _core.SerialParameters.BaudRate = 115200;
            // Starting from address 9 at 115200, the express connect ends with the address and
            // rate at which it found the device.
            await _core.ExpressConnectToDeviceAsync();
            Assert.True(_core.IsConnected);
            Assert.Equal((StandInFixture.Address, 9600), (_core.SerialParameters.SlaveAddress, _core.SerialParameters.BaudRate));

            // Baud index 5 is the rate after 9600.
            await WithDeviceOnRawLink(0, async port =>
            {
                _core.SerialParameters = Params(9, port);
                await _core.ExpressConnectToDeviceAsync();
                await _core.DisconnectDeviceAsync();
            });
            Assert.Equal(14400, _core.SerialParameters.BaudRate);
        }

        [Fact]
        public async Task CheckDeviceConnection()
        {
            // Cleared so that Items[0] can only be the entry this check adds.
            MRUConnectionsService.Default.Items.Clear();
            string errors = await StdErr.Capture(() => MC4DeviceCoreService.CheckDeviceConnection(Params()));
            Assert.Equal("", errors);
            Assert.False(_core.IsConnected);
            Assert.Equal($"Serial No. 777 at Slave Address 5 on {_device.HostPort} 9600,8,N,1", MC4DeviceCoreService.ConnectedDeviceInfo);
            Assert.Equal((_device.HostPort, (ushort)5, 777u), (MRUConnectionsService.Default.Items[0].PortName, MRUConnectionsService.Default.Items[0].SlaveAddress, MRUConnectionsService.Default.Items[0].SerialNumber1));
            Assert.Equal("00A10001_3", TargetPlatformService.CurrentTargetDevice.TargetIDString);
            // The device's firmware 1234, as IdentifyTheDevice reads it, appears here as 1.234.
            Assert.Equal(1.234f, TargetPlatformService.CurrentTargetDevice.FirmwareVersion);

            // A first attempt with no reply is retried when the settings allow a retry.
            errors = await WithDeviceOnRawLink(1, port => MC4DeviceCoreService.CheckDeviceConnection(RetryParams(port)));
            Assert.Equal("", errors);
            Assert.StartsWith("Serial No. 4242 at Slave Address 5 on ", MC4DeviceCoreService.ConnectedDeviceInfo);
        }

        [Fact]
        public async Task CheckDeviceConnection_ErrorDialogs()
        {
            string errors = await StdErr.Capture(() => MC4DeviceCoreService.CheckDeviceConnection(Params(9)));
            Assert.Contains("No response from device after 1 attempts", errors);
            Assert.Contains("Slave Address 9", errors);

            errors = await StdErr.Capture(() => MC4DeviceCoreService.CheckDeviceConnection(Params(MC4CommProtocol.BroadcastAddress)));
            Assert.Contains("[Error on connecting] No response from Slave Address 65535.", errors);
            Assert.Contains("Encountered device at Slave Address 5", errors);

            errors = await StdErr.Capture(() => MC4DeviceCoreService.CheckDeviceConnection(Params(APort: "/nonexistent/mc4port")));
            // System.IO.Ports on Linux reports a missing port as access denied.
            Assert.Contains("[Device not found] Unable to connect to device.", errors);
            Assert.Contains("Unable to access /nonexistent/mc4port - the port is already in use.", errors);

            // With SupportedTargets empty, no platform matches; the next InitializeAsync adds the
            // target back for later tests.
            TargetPlatformService.Default.SupportedTargets.Clear();
            errors = await StdErr.Capture(() => MC4DeviceCoreService.CheckDeviceConnection(Params()));
            Assert.Contains("No target device platform identified.", errors);
            Assert.Null(TargetPlatformService.CurrentTargetDevice);
        }

        [Fact]
        public async Task CheckDeviceConnectionExpress()
        {
            // Address and rate are wrong on purpose, yet the express check still ends at address 5
            // and 9600.
            var serialparams = Params(9);
            serialparams.BaudRate = 1200;
            string errors = await StdErr.Capture(() => MC4DeviceCoreService.CheckDeviceConnectionExpress(serialparams));
            Assert.Equal("", errors);
            Assert.Equal($"Serial No. 777 at Slave Address 5 on {_device.HostPort} 9600,8,N,1", MC4DeviceCoreService.ConnectedDeviceInfo);
            Assert.Equal(1.234f, TargetPlatformService.CurrentTargetDevice.FirmwareVersion);

            // A first search with no reply at any rate is retried, and the device's baud index 5 is
            // taken as the rate after 9600.
            errors = await WithDeviceOnRawLink(SerialConnectionParams.BaudRates.Distinct().Count(), port => MC4DeviceCoreService.CheckDeviceConnectionExpress(RetryParams(port)));
            Assert.Equal("", errors);
            Assert.StartsWith("Serial No. 4242 at Slave Address 5 on ", MC4DeviceCoreService.ConnectedDeviceInfo);
            Assert.EndsWith(" 14400,8,N,1", MC4DeviceCoreService.ConnectedDeviceInfo);
        }

        [Fact]
        public async Task ReadStructure_StreamedAndPacketByPacket()
        {
            foreach (bool streaming in new[] { true, false })
            {
                UserOptionsHostService.Default.UserSettings.UsePacketStreaming = streaming;
                List<MC4MsgResponse> responses = await _core.ReadStructurePackets_WithRetries(MC4AccessStructureID.DeviceDataStore);
                Assert.Equal(Enumerable.Range(1, 3), responses.Select(r => (int)r.Param1));
                Assert.Equal(StandInFixture.HeldData, responses.SelectMany(r => r.PayloadBytes));
            }
            var prepared = await _core.PrepareReadStructure_InRetryLoop(MC4AccessStructureID.ROMImageCRCList, default);
            Assert.Equal(16, prepared.TotalPacketCount);
            Assert.True(await _core.ReadStructureAsync_ROMImageCRCList());
            var zeroblock = new DAS_ROM2KTransferBlock();
            Assert.Equal(zeroblock.CalculateCRC(), _core.DASROMImageBufferCRCs.AllRegistersList[100].Value);
        }

        [Fact]
        public async Task SendDeviceCommand()
        {
            // Only lines printed after this count are searched, so output from earlier tests
            // cannot satisfy the waits.
            int from = _device.LineCount;
            Assert.True(await MC4DeviceCoreService.SendDeviceCommandCore(MC4DeviceCommandType.SetRealTime, 23, 45, 6));
            // The fourth argument is not given and reaches the device as 0.
            _device.WaitForLine("Command SetRealTime (0x2712) arguments 23, 45, 6, 0", from);

            Assert.True(await _core.WriteCommandRegisters_InRetryLoop(new MC4DevCommand(MC4DeviceCommandType.SoftReset)));
            _device.WaitForLine("Command SoftReset (0x9C68) arguments 0, 0, 0, 0", from);
        }

        [Fact]
        public async Task UploadROMImage_WritesOnlyDifferingBlocks()
        {
            byte[] image = MakeImage(3);
            int from = _device.LineCount;
            Assert.True(await _core.WriteROMImageAsync(new MemoryStream(image)));
            Assert.True(_core.ROMImageUploaded);
            var written = _device.LinesSince(from).Where(l => l.EndsWith(" written")).ToList();
            Assert.Contains("ROM block 3 written", written);
            Assert.Contains("ROM block 255 written", written);
            Assert.DoesNotContain("ROM block 0 written", written);

            from = _device.LineCount;
            // Sending the same image again finds every block equal to what the device holds, so
            // nothing is written.
            Assert.True(await MC4DeviceCoreService.UploadROMImageAsync(new MemoryStream(image)));
            Assert.DoesNotContain(_device.LinesSince(from), l => l.EndsWith(" written"));

            var failure = await Assert.ThrowsAsync<Exception>(() => MC4DeviceCoreService.UploadROMImageAsync(new MemoryStream(new byte[1000])));
            Assert.Equal("File length not 512 Kbytes", failure.Message);
        }

        [Fact]
        public async Task ActivateUploadedImage()
        {
            // Uploaded packet by packet this time, each write waiting for its acknowledgement.
            UserOptionsHostService.Default.UserSettings.UsePacketStreaming = false;
            // Seed 5 puts data in a different place from seed 3, so blocks differ from the
            // device's ROM whichever upload test ran before.
            byte[] image = MakeImage(5);
            Assert.True(await _core.WriteROMImageAsync(new MemoryStream(image)));
            int from = _device.LineCount;
            await _core.ActivateROMIMageAsync();
            _device.WaitForLine($"ActivateROM: CRC {_core.ROMCRC:X8} matches the image trailer", from);
        }

        [Fact]
        public async Task AbortFailsCommandsUntilReset()
        {
            MC4DeviceCoreService.AbortCommunications();
            Assert.True(MC4DeviceCoreService.IsAbortTriggered);
            // While communications are aborted, identification throws OperationCanceledException,
            // but the retrying structure read returns null instead.
            await Assert.ThrowsAsync<OperationCanceledException>(() => _core.GetDeviceIdentificationAsync());
            Assert.Null(await _core.ReadStructurePackets_WithRetries(MC4AccessStructureID.DeviceDataStore));

            // InitializeAsync also resets the flag, so a failure before this line does not leave
            // later tests aborted.
            MC4DeviceCoreService.ResetAbort();
            Assert.False(MC4DeviceCoreService.IsAbortTriggered);
            Assert.True(await _core.GetDeviceIdentificationAsync());
        }
    }
}
