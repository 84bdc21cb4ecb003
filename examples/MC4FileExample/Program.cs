// Creates an SDF file for a target, fills it with device data, saves it, loads it back and reads
// its header alone. Usage: MC4FileExample PATH
using System;
using MC4Core;
using MC4File;

class Program
{
    static void Main(string[] args)
    {
        // With no argument, args[0] throws IndexOutOfRangeException before any file is made.
        string path = args[0];
        SDFFileService.CreateNewFile(new TargetDevice(0xA1, 2, 3) { FirmwareVersion = 1.234f });
        SDFFileService.File.ImportDeviceDataStoreToGroupRecord(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        SDFFileService.File.AppendArchiveData(new byte[] { 9, 10, 11, 12 });
        SDFFileService.SaveFile(path);

        // Reloads what was saved at path, and everything printed below is read from
        // SDFFileService.File after this load.
        SDFFileService.LoadFileFromDisk(path);
        SDFFile file = SDFFileService.File;
        Console.WriteLine($"Product {file.Header_ProductName}, code 0x{file.Header_ProductCode:X}, revision {file.Header_ProductRev}, " +
                          $"table {file.Header_RegisterTableNum}, firmware {file.Header_FirmwareVersion}");
        foreach (SDF_DeviceRecord device in file.DeviceRecords)
        {
            Console.WriteLine($"Device record: {device.header.ByteCount} bytes, {device.header.NumberOfGroupRecords} groups");
            foreach (SDF_GroupRecord group in device.GroupRecords)
                Console.WriteLine($"  Group {(GroupRecordCategory)group.header.RecordCategory}: {BitConverter.ToString(group.recordsdata)}");
        }

        TargetDevice target = SDFFileService.ReadFileHeader(path);
        Console.WriteLine("Header alone: target " + target.TargetIDString + ", firmware " + target.FirmwareVersion);

        try
        {
            // An empty FileName is expected to make SaveFile throw; the handler prints the
            // exception message, so the program still ends normally.
            new SDFFile { FileName = "" }.SaveFile();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Blank file name: " + ex.Message);
        }
    }
}
