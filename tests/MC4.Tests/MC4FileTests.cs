/*
 * Tests of SDF files: building them in memory, keeping record counts, sizes and CRCs consistent as
 * data is added, saving and loading through the static SDFFileService, cloning, header field
 * setters, flag and timestamp decoders, and assembly-name helpers. FileWithData builds the shared
 * sample, one device record with a configuration group followed by a history group, and
 * SavedFileWithData writes it to a unique temporary path. SDFFileService holds a current file and
 * source between calls, so the tests that use it rely on not running in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using MC4Core;
using MC4File;
using MC4File.ExtensionMethods_Assembly;
using Xunit;

namespace MC4.Tests
{
    public interface IProbe { }
    /// <summary>
    /// Gives GetInstanceOf an implementation of IProbe to find in this test assembly.
    /// </summary>
    public class Probe : IProbe { }

    public class MC4FileTests
    {
        static SDF_HeaderRecord_S3100 Header(SDFFile file) => (SDF_HeaderRecord_S3100)file.Header;

        static string TempPath() => Path.Combine(Path.GetTempPath(), "mc4test-" + Guid.NewGuid() + ".sdf");

        /// <summary>
        /// The out file is the in-memory original, so tests can compare a loaded copy against its
        /// bytes.
        /// </summary>
        static string SavedFileWithData(out SDFFile AFile)
        {
            AFile = FileWithData();
            AFile.FileName = TempPath();
            AFile.SaveFile();
            return AFile.FileName;
        }

        /// <summary>
        /// Read-only for every user: root opens files whatever their mode, so as root the file is
        /// also made immutable. Clearing lifts only that flag, which is enough to delete the file.
        /// </summary>
        static void SetReadOnly(string APath, bool AReadOnly)
        {
            if (AReadOnly)
                File.SetAttributes(APath, FileAttributes.ReadOnly);
            // chattr needs root, so it runs only for a privileged process. WaitForExit makes the
            // flag take effect before the caller goes on.
            if (Environment.IsPrivilegedProcess)
                Process.Start("chattr", new[] { AReadOnly ? "+i" : "-i", APath }).WaitForExit();
        }

        static SDFFile FileWithData()
        {
            var file = new SDFFile(0xA1, 2, 3, 1.234f);
            // The import creates the device record with its configuration group; the append adds a
            // history group holding 6, 7, 8.
            file.ImportDeviceDataStoreToGroupRecord(new byte[] { 1, 2, 3, 4, 5 });
            file.AppendArchiveData(new byte[] { 6, 7, 8 });
            return file;
        }

        [Fact]
        public void CreateNewFile_HeaderHoldsTargetWithSizesAndCRC()
        {
            SDFFileService.CreateNewFile(new TargetDevice(0xA1, 2, 3) { FirmwareVersion = 1.5f });
            SDFFile file = SDFFileService.File;
            Assert.Equal(SDFFileSource.NewFileUnsaved, SDFFileService.FileSource);
            Assert.Equal((0xA1u, 2u, 3u, 1.5f), (file.Header_ProductCode, file.Header_ProductRev, file.Header_RegisterTableNum, file.Header_FirmwareVersion));
            // The header name holds at most the first 20 characters of the target's application
            // name.
            Assert.Equal(file.Target.ApplicationName.Substring(0, Math.Min(20, file.Target.ApplicationName.Length)), file.Header_ProductName);
            Assert.Equal(Header(file).AsByteArray().Length, Header(file).ByteCount);
            // A new header is already self-consistent: its stored byte count and CRC match its own
            // serialized bytes.
            Assert.Equal(Header(file).CalculateCRC(), Header(file).CRC);
            Assert.Empty(file.DeviceRecords);
        }

        [Fact]
        public void ImportAndAppend_RedoCountsSizesAndCRCs()
        {
            SDFFile file = FileWithData();
            SDF_DeviceRecord device = Assert.Single(file.DeviceRecords);
            Assert.Equal(1, Header(file).NumberOfDeviceRecords);
            Assert.Equal(Header(file).CalculateCRC(), Header(file).CRC);
            Assert.Equal(2, device.header.NumberOfGroupRecords);
            Assert.Equal(device.AsByteArray().Length, device.header.ByteCount);
            Assert.Equal(device.CalculateCRC(), device.footer.CRC);
            Assert.Equal(new[] { (byte)GroupRecordCategory.Configuration, (byte)GroupRecordCategory.History }, device.GroupRecords.Select(g => g.header.RecordCategory));

            // Adding a group redoes the device record's group count, byte count and CRC. The new
            // group's ByteCount is just its 2 data bytes, while TotalSizeOfRecord covers the whole
            // serialized record.
            SDF_GroupRecord added = file.AddGroupRecord(device, GroupRecordCategory.Event, new byte[] { 9, 9 });
            Assert.Equal(3, device.header.NumberOfGroupRecords);
            Assert.Equal(device.AsByteArray().Length, device.header.ByteCount);
            Assert.Equal(device.CalculateCRC(), device.footer.CRC);
            Assert.Equal(2u, added.header.ByteCount);
            Assert.Equal((uint)added.AsByteArray().Length, added.header.TotalSizeOfRecord);
            Assert.Equal(added.CalculateCRC(), added.footer.CRC);
        }

        [Fact]
        public void SaveFile_WritesTheFileAndABlankNameThrows()
        {
            string path = TempPath();
            SDFFileService.CreateNewFile(new TargetDevice(0xA1, 2, 3));
            SDFFileService.File.ImportDeviceDataStoreToGroupRecord(new byte[] { 1, 2, 3 });
            SDFFileService.SaveFile(path);
            // Saving changes the source from NewFileUnsaved to NewFile, and the bytes on disk are
            // exactly AsByteArray.
            Assert.Equal(SDFFileSource.NewFile, SDFFileService.FileSource);
            Assert.Equal(SDFFileService.File.AsByteArray(), File.ReadAllBytes(path));

            var blank = new SDFFile { FileName = "" };
            // Assert.Throws needs the exact type, so this pins a plain Exception with this
            // message.
            Assert.Equal("FileName is blank in SDFFile.SaveFile", Assert.Throws<Exception>(() => blank.SaveFile()).Message);
            File.Delete(path);
        }

        [Fact]
        public void LoadFileFromDisk_ReadsRecordsAndTargetFollowsTheFile()
        {
            string path = SavedFileWithData(out SDFFile saved);
            SDFFileService.LoadFileFromDisk(path);
            SDFFile loaded = SDFFileService.File;
            Assert.Equal(SDFFileSource.ExistingFile, SDFFileService.FileSource);
            Assert.Equal(saved.AsByteArray(), loaded.AsByteArray());
            Assert.Equal(new byte[] { 6, 7, 8 }, loaded.DeviceRecords[0].GroupRecords[1].recordsdata);
            // The loaded Target is rebuilt from the header fields, so its ID and firmware follow
            // the file.
            Assert.Equal("00A10002_3", loaded.Target.TargetIDString);
            Assert.Equal(1.234f, loaded.Target.FirmwareVersion);

            // A read-only file loads the same.
            SetReadOnly(path, true);
            try
            {
                // Confirms the file really refuses writes before loading it, so the load below
                // shows the loader needs only read access.
                Assert.Throws<UnauthorizedAccessException>(() => File.OpenWrite(path));
                SDFFileService.LoadFileFromDisk(path);
                Assert.Equal(saved.AsByteArray(), SDFFileService.File.AsByteArray());
            }
            finally
            {
                // The flag is cleared before deleting, since as root an immutable file cannot be
                // deleted.
                SetReadOnly(path, false);
                File.Delete(path);
            }
        }

        [Fact]
        public void GroupByteCountPastTheDataThrows()
        {
            byte[] bytes = FileWithData().AsByteArray();
            int headerlength = new SDF_HeaderRecord_S3100().AsByteArray().Length;
            // Offset of the first group header, taken from the lengths of blank header records.
            // This relies on those records serializing to the same length as the populated ones.
            int groupheader = headerlength + new SDF_DeviceRecordHeader().AsByteArray().Length;
            // The first group's ByteCount follows its 4-byte total size, category and type.
            BitConverter.GetBytes(100000u).CopyTo(bytes, groupheader + 6);
            // A ByteCount of 100000 reaches far past the remaining bytes, and the parse throws
            // ArgumentException instead of reading beyond them.
            Assert.Throws<ArgumentException>(() => new SDFFile().PopulateFileDataFromBytes(bytes));
        }

        [Fact]
        public void ReadFileHeader_GivesTheTarget()
        {
            string path = SavedFileWithData(out _);
            SetReadOnly(path, true);
            try
            {
                TargetDevice target = SDFFileService.ReadFileHeader(path);
                Assert.Equal((0xA1u, 2u, 3u, 1.234f), (target.ProductCode, target.ProductRev, target.RegisterTableNumber, target.FirmwareVersion));
                // ReadFileHeader returns the target from the header alone and leaves the service's
                // current file without device records. It also works on a read-only file.
                Assert.Empty(SDFFileService.File.DeviceRecords);
            }
            finally
            {
                SetReadOnly(path, false);
                File.Delete(path);
            }
        }

        [Fact]
        public void CloneIsADeepCopy()
        {
            SDFFile source = FileWithData();
            SDFFile clone = source.Clone();
            Assert.Equal(source.AsByteArray(), clone.AsByteArray());
            Assert.Equal(source.Target.TargetIDString, clone.Target.TargetIDString);

            source.DeviceRecords[0].GroupRecords[0].recordsdata[0] = 99;
            // Changing the source's data leaves the clone at 1, so Clone copies the byte arrays as
            // well as the records.
            Assert.Equal(1, clone.DeviceRecords[0].GroupRecords[0].recordsdata[0]);
        }

        [Fact]
        public void HeaderFields_ReadAndSet()
        {
            var file = new SDFFile(1, 1, 1, 1f);
            file.Header_ProductName = "A name longer than twenty bytes";
            // Longer names are cut to 20 characters; shorter ones read back unchanged.
            Assert.Equal("A name longer than t", file.Header_ProductName);
            file.Header_ProductName = "Short";
            Assert.Equal("Short", file.Header_ProductName);

            file.Header_ProductCode = 0xB2;
            file.Header_ProductRev = 7;
            file.Header_RegisterTableNum = 300;
            Assert.Equal((0xB2u, 7u, 300u), (file.Header_ProductCode, file.Header_ProductRev, file.Header_RegisterTableNum));
            // Header_RegisterTableNum reads back 300 whole, but RegisterTableVersion keeps only
            // the low byte: 300 & 0xFF is 44.
            Assert.Equal(300 & 0xFF, Header(file).RegisterTableVersion);

            file.SetFirmwareVersion(2.5f);
            Assert.Equal(2.5f, file.Header_FirmwareVersion);
            Assert.Equal(2.5f, file.Target.FirmwareVersion);
            // SetFirmwareVersion updates the header, the target and RecPreview[2], which holds the
            // version times 1000: 2.5 gives 2500.
            Assert.Equal(2500, Header(file).RecPreview[2]);

            file.SetTargetInfo(new TargetDevice(4, 5, 6) { FirmwareVersion = 3f });
            Assert.Equal("00040005_6", file.Target.TargetIDString);
            // SetTargetInfo replaces only the target; the header's product code stays 0xB2.
            Assert.Equal(0xB2u, file.Header_ProductCode);
        }

        [Fact]
        public void DataFlagDecode_RoundTripKeepsIndexAndTopFlags()
        {
            var flags = new DataFlagDecode { HasSystemConfiguration = true, HasEvents = true };
            Assert.Equal(0x00000101u, flags.GetValue());

            flags = new DataFlagDecode { Index = 21, IsSlave = true, IsComplete = true, IsActiveOnly = true, HasTriggeredHistory = true };
            uint value = flags.GetValue();
            // Index starts at bit 22. The other four flags set bits 17, 29, 30 and 31 between
            // them, and the two flags above set bits 0 and 8.
            Assert.Equal((21u << 22) | (1u << 29) | (1u << 30) | (1u << 31) | (1u << 17), value);
            var decoded = new DataFlagDecode();
            decoded.PopulateFrom(BitConverter.GetBytes(value));
            Assert.Equal((21, true, true, true, true, false), (decoded.Index, decoded.IsSlave, decoded.IsComplete, decoded.IsActiveOnly, decoded.HasTriggeredHistory, decoded.HasCalibrationRecords));
            Assert.Equal(value, decoded.GetValue());
        }

        [Fact]
        public void RecordPreviewDecode_LayoutAndRoundTrip()
        {
            var preview = new RecordPreviewDecode { IsSlave = true, Index = 3, IsActive = true, HasInterval = true };
            // Index 3 fills 0x0300. IsSlave, IsActive and HasInterval set bits 15, 7 and 0 between
            // them.
            Assert.Equal(0x8381, preview.GetValue());
            var decoded = new RecordPreviewDecode();
            decoded.PopulateFrom(BitConverter.GetBytes((ushort)0x8381));
            Assert.Equal((true, 3, true, true, false, false), (decoded.IsSlave, decoded.Index, decoded.IsActive, decoded.HasInterval, decoded.HasDaily, decoded.HasEvent));
            // Index 33 leaves only 1 from bit 8 up, so Index is cut to its low bits instead of
            // reaching the flag bits above.
            Assert.Equal(1, new RecordPreviewDecode { Index = 33 }.GetValue() >> 8);
        }

        [Fact]
        public void RealDateTimeDecode_UInt64RoundTrip()
        {
            var stamp = new RealDateTimeDecode { Day = 14, Month = 12, Year = 2026, Hundredth = 5, Second = 30, Minute = 45, Hour = 23 };
            var back = new RealDateTimeDecode();
            back.PopulateFrom(stamp.AsUInt64());
            Assert.Equal(stamp.AsByteArray(), back.AsByteArray());
            // Eight bytes: day, month, the year 2026 as little-endian 0x07EA, then hundredths,
            // second, minute and hour.
            Assert.Equal(new byte[] { 14, 12, 0xEA, 0x07, 5, 30, 45, 23 }, back.AsByteArray());
        }

        [Fact]
        public void AssemblyExtensions()
        {
            var name = new AssemblyName("A_00A10002_3") { Version = new Version(1, 0, 0, 4321) };
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            // The target ID is read out of the assembly name A_00A10002_3.
            Assert.Equal("00A10002_3", assembly.NameToTargetDevice().TargetIDString);
            // The revision 4321 becomes 4.321.
            Assert.Equal(4.321f, assembly.MinorRevisionAsFloat());
            // A dynamic assembly with no types gives null instead of throwing.
            Assert.Null(assembly.GetInstanceOf<IProbe>());
            Assert.IsType<Probe>(typeof(MC4FileTests).Assembly.GetInstanceOf<IProbe>());

            var shortname = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Plain"), AssemblyBuilderAccess.Run);
            // A name without underscores throws IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => shortname.NameToTargetDevice());
        }
    }
}
