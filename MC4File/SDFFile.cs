/*
 * Holds an in-memory image of a record-structured archive file: one S3100 header record, a list of
 * device records that carry group records, and a footer, stored back to back in that order.
 * Reading buffers the whole file and parses the header, then exactly the header's
 * NumberOfDeviceRecords device records, then the footer, and finally copies the identifying header
 * values into Target. Building works the other way: the constructor and
 * ImportDeviceDataStoreToGroupRecord fill the header from Target, add records, and let
 * FillMetadataAndCRCs recompute sizes, counts and CRCs. Every header property casts Header to
 * SDF_HeaderRecord_S3100 and works on its four RecPreview slots or its text fields.
 */
using MC4Core;
using Raize.CodeSiteLogging;
using System;
using System.Collections.Generic;
using System.IO;

namespace MC4File
{
    #region SDF_File
    /// <summary>
    /// Dispose only sets a flag. ReadFromFile and WriteToFile open and close their own streams, so
    /// nothing stays open between calls.
    /// </summary>
    public class SDFFile : IDisposable
    {
        /// <summary>
        /// Set from the opened stream's name when reading, or by SDFFileService.SaveFile. SaveFile
        /// writes back to this path and throws when it is an empty string.
        /// </summary>
        public string            FileName;
        /// <summary>
        /// Declared as the base type, but ClearInternalDataContents always creates an
        /// SDF_HeaderRecord_S3100, and each member here casts to that type with as.
        /// </summary>
        public SDF_HeaderRecord_Base Header;
        /// <summary>
        /// Serializing and copying walk the header's NumberOfDeviceRecords rather than this list's
        /// Count, so the two must agree. AddDeviceRecord and FillMetadataAndCRCs set the header
        /// count from Count.
        /// </summary>
        public List<SDF_DeviceRecord> DeviceRecords;
        public SDF_FooterRecord Footer;

        /// <summary>
        /// Quick access method to read header from MC4 File object.
        /// </summary>
        public string Header_ProductName
        {
            get
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                // Decodes the fixed field as ASCII and trims NUL padding at both ends, so "ABC"
                // followed by 17 zero bytes reads as "ABC".
                return System.Text.Encoding.ASCII.GetString(hdrrecord.ApplicationName).Trim('\0');
            }
            set
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;
                // Zeroes the 20-byte field and then copies at most 20 UTF-8 bytes, so a longer
                // name is cut off, possibly in the middle of a multi-byte character. The header
                // CRC is refreshed later, by UpdateFileTimeStamp during SaveFile.
                Array.Clear(hdrrecord.ApplicationName, 0, 20);
                Array.Copy(bytes, hdrrecord.ApplicationName, Math.Min(20, bytes.Length));
            }
        }

        /// <summary>
        /// Quick access method to read header from MC4 File object.
        /// </summary>
        public uint Header_ProductCode
        {
            get
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                return hdrrecord.RecPreview[0];
            }
            set
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                // Keeps only the low 16 bits, so 0x12345 is stored as 0x2345.
                hdrrecord.RecPreview[0] = (ushort) value;
            }
        }

        /// <summary>
        /// Quick access method to read header from MC4 File object.
        /// </summary>
        public uint Header_RegisterTableNum
        {
            get
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                return hdrrecord.RecPreview[1];
            }
            set
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                hdrrecord.RecPreview[1] = (ushort) value;
                // RegisterTableVersion is a single byte while RecPreview[1] holds 16 bits, so a
                // table number of 300 stores 300 in the slot and 44 here.
                hdrrecord.RegisterTableVersion = (byte) value;
            }
        }

        /// <summary>
        /// Quick access method to read header from MC4 File object.
        /// </summary>
        public float Header_FirmwareVersion
        {
            get
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                // The version is stored in thousandths, so a stored 4321 reads as 4.321.
                float version = Convert.ToSingle(hdrrecord.RecPreview[2]) / 1000;

                return version;
            }
            set
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                // Rounds to whole thousandths, so 1.25 is stored as 1250. Values that round
                // outside 0..65535 make Convert.ToUInt16 throw OverflowException.
                hdrrecord.RecPreview[2] = Convert.ToUInt16(Math.Round(value * 1000));

                // Also writes the version as three-decimal text into ApplicationVersion, so 4.3
                // becomes "4.300", with the current culture's decimal separator. This replaces the
                // assembly version text put there by InitializeMC4FileHeaderFromTargetData.
                var bytes = System.Text.Encoding.UTF8.GetBytes(value.ToString("0.000"));
                Array.Clear(hdrrecord.ApplicationVersion, 0, 20);
                Array.Copy(bytes, hdrrecord.ApplicationVersion, Math.Min(20, bytes.Length));
            }
        }

        /// <summary>
        /// Quick access method to read header from MC4 File object.
        /// </summary>
        public uint Header_ProductRev
        {
            get
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                return hdrrecord.RecPreview[3];
            }
            set
            {
                SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

                hdrrecord.RecPreview[3] = (ushort) value;
            }
        }

        /// <summary>
        /// Holds the identifying values outside the header. SetTargetInfoFromMC4FileHeader
        /// refreshes it after reads and copies, and InitializeMC4FileHeaderFromTargetData uses it
        /// as the source when filling the header.
        /// </summary>
        public TargetDevice Target = new TargetDevice(0, 0, 0) { FirmwareVersion = 0 };

        #region SDFFile_CTORs

        /// <summary>
        /// Builds an empty file whose target values are all zero.
        /// </summary>
        public SDFFile() : this(0, 0, 0, 0)
        {
        }

        /// <summary>
        /// Order matters: ClearInternalDataContents creates the header, Target must be set before
        /// InitializeMC4FileHeaderFromTargetData fills that header, and FillMetadataAndCRCs then
        /// gives the empty file a byte count, zero device records and a header CRC.
        /// </summary>
        public SDFFile(uint productcode, uint productrev, uint registertablenum, float firmwareversion)
        {
            ClearInternalDataContents();

            Target.ProductCode = productcode;
            Target.ProductRev = productrev;
            Target.RegisterTableNumber = registertablenum;
            Target.FirmwareVersion = firmwareversion;

            InitializeMC4FileHeaderFromTargetData();
            FillMetadataAndCRCs();
        }
        #endregion

        /// <summary>
        /// Replaces header and footer with new instances and clears each existing device record.
        /// DeviceRecords always ends as a new empty list, never null.
        /// </summary>
        public void ClearInternalDataContents()
        {
            Header = null;
            Header = new SDF_HeaderRecord_S3100();

            if (DeviceRecords != null)
            {
                foreach (SDF_DeviceRecord devicerecord in DeviceRecords) devicerecord.Clear();
                DeviceRecords.Clear();
                DeviceRecords = null;
            }
            DeviceRecords = new List<SDF_DeviceRecord>();

            Footer = null;
            Footer = new SDF_FooterRecord();
        }

        #region SDF IO
        /// <summary>
        /// Read from a MC4 Archive File on disk. Responsible for calling internal raw data related classes.
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        public void ReadFromFile(string filename)
        {
            // Opens the file read-only. The using block closes it even if parsing throws.
            using (FileStream filestream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                ReadFromFileStream(filestream);
            }
        }

        private void ReadFromFileStream(FileStream filestream)
        {
            // Resets first, so no records from an earlier file remain in the model.
            ClearInternalDataContents();
            FileName = filestream.Name;

            var memstream = new System.IO.MemoryStream();
            // Buffers the whole file so the record parsers can work on one byte array with
            // absolute offsets.
            filestream.CopyTo(memstream);

            PopulateFileDataFromBytes(memstream.ToArray());

            // Runs after parsing so that Target reflects the header just read.
            SetTargetInfoFromMC4FileHeader();
        }

        public void SaveFile()
        {
            if(FileName == "") throw new Exception("FileName is blank in SDFFile.SaveFile");

            // Refreshes the timestamp and header CRC before serializing. Device and group record
            // CRCs must already be current, as AddGroupRecord or FillMetadataAndCRCs leave them.
            UpdateFileTimeStamp();
            // Backups are off, so an existing file at this path is overwritten.
            WriteToFile(FileName, false);
        }
        #endregion

        /// <summary>
        /// Changes only Target. The header keeps its old values until
        /// InitializeMC4FileHeaderFromTargetData runs, for example through
        /// ImportDeviceDataStoreToGroupRecord.
        /// </summary>
        public void SetTargetInfo(UInt32 productcode, UInt32 productrev, UInt32 registertablenum, float firmwareversion )
        {
            Target.ProductCode = productcode;
            Target.ProductRev = productrev;
            Target.RegisterTableNumber = registertablenum;
            Target.FirmwareVersion = firmwareversion;
        }

        public void SetTargetInfo(TargetDevice ATarget)
        {
            SetTargetInfo( ATarget.ProductCode, ATarget.ProductRev, ATarget.RegisterTableNumber, ATarget.FirmwareVersion);
        }

        /// <summary>
        /// Copies Target into the header: the application name and the entry assembly's version
        /// text, each cut to its field length, the register table number, the current time as the
        /// file timestamp, and the four RecPreview slots. It leaves the CRC alone, so the callers
        /// follow it with FillMetadataAndCRCs.
        /// </summary>
        private void InitializeMC4FileHeaderFromTargetData()
        {
            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Target.ApplicationName);
            Array.ForEach(hdrrecord.ApplicationName, (b) => { b = 0;} );
            Array.Copy(bytes, hdrrecord.ApplicationName, Math.Min(bytes.Length, hdrrecord.ApplicationName.Length));

            string ver = MC4Core.MC4AssemblyInfo.EntryAssemblyInfo.VersionAndBuild ?? "";
            var verbytes = System.Text.Encoding.UTF8.GetBytes(ver);
            Array.ForEach(hdrrecord.ApplicationVersion, (b) => { b = 0;} );
            Array.Copy(verbytes, hdrrecord.ApplicationVersion, Math.Min(ver.Length, hdrrecord.ApplicationVersion.Length));
            hdrrecord.RegisterTableVersion = (byte) Target.RegisterTableNumber;

            RealDateTimeDecode now = new RealDateTimeDecode();
            now.SetNow();
            hdrrecord.FileTimeStamp = now.AsUInt64();

            hdrrecord.RecPreview[0] = (ushort) Target.ProductCode;
            hdrrecord.RecPreview[1] = (ushort) Target.RegisterTableNumber;
            // Uses the same thousandths encoding as Header_FirmwareVersion, so 2.5 is stored as
            // 2500.
            hdrrecord.RecPreview[2] = Convert.ToUInt16(Math.Round(Target.FirmwareVersion * 1000));
            hdrrecord.RecPreview[3] = (ushort) Target.ProductRev;
        }

        /// <summary>
        /// Sets both Target and the header so they stay in step. The header setter also rewrites
        /// the ApplicationVersion text.
        /// </summary>
        public void SetFirmwareVersion(float AVersion) 
        {
            Target.FirmwareVersion = AVersion;
            Header_FirmwareVersion = AVersion;
        }

        /// <summary>
        /// Copies in the opposite direction to InitializeMC4FileHeaderFromTargetData, from the
        /// header into Target. It is internal so that SDFFileService.ReadFileHeader can call it
        /// after parsing only the header.
        /// </summary>
        internal void SetTargetInfoFromMC4FileHeader()
        {
            Target.ProductCode = this.Header_ProductCode;
            Target.ProductRev = this.Header_ProductRev;
            Target.RegisterTableNumber = this.Header_RegisterTableNum;
            Target.FirmwareVersion = this.Header_FirmwareVersion;
        }

        public void UpdateFileTimeStamp()
        {
            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

            RealDateTimeDecode now = new RealDateTimeDecode();
            now.SetNow();
            hdrrecord.FileTimeStamp = now.AsUInt64();
            // Recomputes the CRC after the timestamp changes so that it matches the updated
            // header.
            hdrrecord.CRC = hdrrecord.CalculateCRC();
        }

        #region SDF Records
        /// <summary>
        /// Creates a device record with zero timestamps and flags, a fixed text and no group
        /// records, and computes its size and CRC. It then appends the record and refreshes the
        /// header's device count and CRC.
        /// </summary>
        private SDF_DeviceRecord AddDeviceRecord()
        {
            SDF_DeviceRecord devicerecord = new SDF_DeviceRecord();
            devicerecord.header.ByteCount = (UInt16) devicerecord.AsByteArray().Length;
            devicerecord.header.StartTimeStamp = 0;
            devicerecord.header.EndTimeStamp = 0;
            devicerecord.header.DataFlags = 0;
            String devicename = "TalraTra MC Synergy Totalizer";
            // The copy length is the string's character count, which equals its UTF-8 byte count
            // only because the text is plain ASCII.
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(devicename), devicerecord.header.TextField, devicename.Length);
            devicerecord.header.NumberOfGroupRecords = 0;
            devicerecord.footer.CRC = devicerecord.CalculateCRC();
            DeviceRecords.Add(devicerecord);

            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;
            hdrrecord.NumberOfDeviceRecords = (UInt16)DeviceRecords.Count;
            hdrrecord.CRC = hdrrecord.CalculateCRC();

            return devicerecord;
        }

        /// <summary>
        /// TotalSizeOfRecord is the whole serialized group (header, data and footer), while
        /// ByteCount is the data alone, so 100 data bytes give a ByteCount of 100. The parent
        /// device record's group count, size and CRC are recomputed after the group is added so
        /// that they match its new contents.
        /// </summary>
        public SDF_GroupRecord AddGroupRecord(SDF_DeviceRecord devicerecord, GroupRecordCategory category, byte[] datablock)
        {
            SDF_GroupRecord grouprecord = new SDF_GroupRecord();

            grouprecord.header.RecordCategory = (byte) category;
            grouprecord.header.RecordType = 0;
            grouprecord.recordsdata = datablock;
            grouprecord.header.TotalSizeOfRecord = (UInt32) grouprecord.AsByteArray().Length;
            grouprecord.header.ByteCount = (UInt32) datablock.Length;
            // The CRC is computed last, after every header field is final.
            grouprecord.footer.CRC = grouprecord.CalculateCRC();

            devicerecord.GroupRecords.Add(grouprecord);
            devicerecord.header.NumberOfGroupRecords = (UInt16) devicerecord.GroupRecords.Count;
            devicerecord.header.ByteCount = (UInt16) devicerecord.AsByteArray().Length;
            devicerecord.footer.CRC = devicerecord.CalculateCRC();

            return grouprecord;
        }
        #endregion

        /// <summary>
        /// Parses in file order with a running offset: each PopulateFrom returns the number of
        /// bytes it consumed, and that advances iIndex. Only NumberOfDeviceRecords device records
        /// are read, so a count of 0 goes straight to the footer, and any bytes after the footer
        /// are ignored. The CodeSite calls only log progress.
        /// </summary>
        public void PopulateFileDataFromBytes(byte[] data)
        {
            int iIndex = 0;

            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

            iIndex += hdrrecord.PopulateFrom(data, iIndex);
            CodeSite.Send("after file header, iIndex=", iIndex);

            // Clears the list so that repeated calls do not append to records from an earlier
            // parse.
            DeviceRecords.Clear();

            for (int i = 0; i < hdrrecord.NumberOfDeviceRecords; i++)
            {
                CodeSite.Write("DeviceRecords index", i);

                var devicerecord = new SDF_DeviceRecord();
                iIndex += devicerecord.PopulateFrom(data, iIndex);
                DeviceRecords.Add(devicerecord);
            }
            CodeSite.Send("after file>devicerecords, iIndex=", iIndex);

            iIndex += this.Footer.PopulateFrom(data, iIndex);
            CodeSite.Send("after file footer, iIndex=", iIndex);
        }

        /// <summary>
        /// Rebuilds the file from scratch around one device record that carries the data as a
        /// Configuration group. Target must already be set, because the header is filled from it.
        /// </summary>
        public void ImportDeviceDataStoreToGroupRecord(byte[] data)
        {
            ClearInternalDataContents();
            InitializeMC4FileHeaderFromTargetData();

            SDF_DeviceRecord devicerecord = AddDeviceRecord();
            devicerecord.AddGroupRecord(GroupRecordCategory.Configuration, data);

            // The final pass makes every size, count and CRC consistent before saving.
            FillMetadataAndCRCs();
        }

        public void AppendArchiveData(byte[] data)
        {
            // Adds the data as a History group to the first device record. An empty DeviceRecords
            // list makes the indexer throw ArgumentOutOfRangeException.
            DeviceRecords[0].AddGroupRecord(GroupRecordCategory.History, data);
        }

        /// <summary>
        /// Copies the source header first and then uses the copied device count to copy each device
        /// record into a new object. The footer follows, and Target is refreshed from the copied
        /// header. source.DeviceRecords must hold at least that many records.
        /// </summary>
        public void CopyFrom(SDFFile source)
        {
            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;
            hdrrecord.CopyFrom(source.Header);

            DeviceRecords.Clear();

            for (int i = 0; i < hdrrecord.NumberOfDeviceRecords; i++)
            {
                var devicerecord = new SDF_DeviceRecord();
                devicerecord.CopyFrom(source.DeviceRecords[i]);
                DeviceRecords.Add(devicerecord);
            }

            Footer.CopyFrom(source.Footer);

            SetTargetInfoFromMC4FileHeader();
        }

        public SDFFile Clone()
        {
            // Starts from an all-zero file whose contents CopyFrom then overwrites with new record
            // objects.
            SDFFile newsdf = new SDFFile();

            newsdf.CopyFrom(this);

            return newsdf;
        }

        /// <summary>
        /// Writes the header, the first NumberOfDeviceRecords device records and then the footer,
        /// the same order in which PopulateFileDataFromBytes reads them.
        /// </summary>
        public byte[] AsByteArray()
        {
            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

            var newarray = new List<byte>();
            newarray.AddRange(hdrrecord.AsByteArray());

            // the number of device records written is taken from the file header
            for (int i = 0; i < hdrrecord.NumberOfDeviceRecords; i++)
            {
                newarray.AddRange(DeviceRecords[i].AsByteArray());
            }

            newarray.AddRange(Footer.AsByteArray());

            return newarray.ToArray();
        }

        public uint CalculateFileCRC()
        {
            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

            var temparray = new List<byte>();
            temparray.AddRange(hdrrecord.AsByteArray());

            byte[] fullarray = temparray.ToArray();
            // Runs CRC32 over the header record's serialized bytes, starting from 0xFFFFFFFF.
            UInt32 crccalc = CRC32.CalcCRC(fullarray, fullarray.Length, 0xFFFFFFFF);  // sign returned is a 32 bit unsigned

            return crccalc;
        }

        /// <summary>
        /// Group records are finished before their device record's ByteCount and CRC are computed,
        /// and device records before the header's count and CRC, so each parent is computed from
        /// final child values.
        /// </summary>
        private void FillMetadataAndCRCs()
        {
            SDF_HeaderRecord_S3100 hdrrecord = Header as SDF_HeaderRecord_S3100;

            // going to iterate through all device and group records built and make sure crcs are correct
            hdrrecord.ByteCount = (UInt16) hdrrecord.AsByteArray().Length;
            foreach (SDF_DeviceRecord devicerecord in DeviceRecords)
            {
                foreach (SDF_GroupRecord grouprecord in devicerecord.GroupRecords)
                {
                    grouprecord.header.TotalSizeOfRecord = (UInt32) grouprecord.AsByteArray().Length;
                    grouprecord.header.ByteCount = (UInt32)grouprecord.recordsdata.Length;
                    grouprecord.footer.CRC = grouprecord.CalculateCRC();
                }
                
                devicerecord.header.ByteCount = (UInt16) devicerecord.AsByteArray().Length;
                devicerecord.header.NumberOfGroupRecords = (UInt16) devicerecord.GroupRecords.Count;
                devicerecord.footer.CRC = (UInt32) devicerecord.CalculateCRC();
            }

            hdrrecord.NumberOfDeviceRecords = (UInt16) DeviceRecords.Count;
            hdrrecord.CRC = hdrrecord.CalculateCRC();
        }

        /// <summary>
        /// With ACreateBackups true, an existing file is first renamed to name.bak, replacing any
        /// older backup; SaveFile passes false. FileMode.Create creates the file or truncates it,
        /// and the finally block closes it even if Write throws.
        /// </summary>
        private void WriteToFile(string AFilename, bool ACreateBackups)
        {
            String backupfilename = AFilename + ".bak";

            if (ACreateBackups == true)
            {
                if (System.IO.File.Exists(AFilename))
                {
                    if (System.IO.File.Exists(backupfilename))
                        System.IO.File.Delete(backupfilename);

                    System.IO.File.Move(AFilename, backupfilename);
                }
            }

            var bytes = AsByteArray();

            FileStream file;
            file = new FileStream(AFilename, FileMode.Create);
            try
            {
                file.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                file.Close();
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Only guards against repeated Dispose calls; nothing is released.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
    #endregion
}
