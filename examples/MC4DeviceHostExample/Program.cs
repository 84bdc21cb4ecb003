// Talks to a device over a serial port: checks the connection, sends a command, reads a
// structure, uploads a ROM image and activates it. Usage: MC4DeviceHostExample PORT [SLAVEADDRESS]
using System;
using System.IO;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using MC4CommCore;
using MC4Core;
using MC4Data_Host;
using MC4Device_Host;

class Program
{
    static async Task Main(string[] args)
    {
        var serialparams = new SerialConnectionParams { PortName = args[0], SlaveAddress = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)1 };
        GlobalsRegistry.Default.Register(serialparams);
        TargetPlatformService.Default.SupportedTargets.Add(new TargetDevice(0xA1, 1, 3));
        Messenger.Default.Register<BaseDeviceProxyCommEventMessage>(null, m => Console.WriteLine($"{m.MsgType}: {m.Msg} {m.Argument1} {m.Argument2}"));
        Messenger.Default.Register<ProtocolProgressEventMessage>(null, m => Console.WriteLine($"Progress {m.Param1}%"));

        await MC4DeviceCoreService.CheckDeviceConnection(serialparams);
        Console.WriteLine("Connected device: " + MC4DeviceCoreService.ConnectedDeviceInfo);
        foreach (var item in MRUConnectionsService.Default.Items)
            Console.WriteLine($"MRU: {item.PortName} {item.BaudRate} slave {item.SlaveAddress} serial {item.SerialNumber1}");
        var target = TargetPlatformService.CurrentTargetDevice;
        Console.WriteLine($"Target {target?.TargetIDString}, firmware {target?.FirmwareVersion}");

        await MC4DeviceCoreService.CheckDeviceConnectionExpress(serialparams);
        Console.WriteLine("Express: " + MC4DeviceCoreService.ConnectedDeviceInfo);
        // Neither check found a device: the library has shown its dialogs, so stop here.
        if (MC4DeviceCoreService.ConnectedDeviceInfo == "")
        {
            Environment.ExitCode = 1;
            return;
        }

        bool sent = await MC4DeviceCoreService.SendDeviceCommandCore(MC4DeviceCommandType.SetRealDate, 14, 12, 2026);
        Console.WriteLine("Command sent: " + sent);

        var core = MC4DeviceCoreService.DeviceCore;
        var responses = await core.ReadStructurePackets_WithRetries(MC4AccessStructureID.CommandRegisters);
        var registers = new DAS_CommandRegisters();
        core.TransferMessageResponsesToPacketRegisters(responses, registers.Packets);
        Console.WriteLine("Command registers read back: " + string.Join(", ", registers.AllRegistersList.ConvertAll(r => r.Value)));

        // A 512 KB image: a few blocks of data, then its length and CRC in the last 8 bytes.
        var image = new byte[512 * 1024];
        new Random(1).NextBytes(image.AsSpan(0, 6000));
        int length = image.Length - 8;
        BitConverter.GetBytes((uint)length).CopyTo(image, length);
        BitConverter.GetBytes(CRC32.CalcCRC(image, length, 0xFFFFFFFF)).CopyTo(image, length + 4);
        bool uploaded = await core.WriteROMImageAsync(new MemoryStream(image));
        Console.WriteLine("ROM image uploaded: " + uploaded);
        await core.ActivateROMIMageAsync();
        await core.DisconnectDeviceAsync();
    }
}
