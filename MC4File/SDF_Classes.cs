/*
 * Maps each part of an SDF file to a class that reads itself from a byte buffer, copies from
 * another instance and writes itself back out: the file header, device records built from group
 * records, and the end-of-file footer. The record classes' PopulateFrom methods take an absolute
 * offset into the buffer and return how many bytes they consumed. A caller walks the file by
 * adding each return value to a running index, as SDF_DeviceRecord.PopulateFrom does for its
 * header, group records and footer. Each AsByteArray writes fields in the order PopulateFrom reads
 * them, and the CRC methods hash the serialized object minus its trailing four-byte CRC field.
 * DataFlagDecode, RecordPreviewDecode and RealDateTimeDecode unpack packed integers into named
 * flags and date parts and pack them back, while SDF_Defines holds shared version values and the
 * category/type naming table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MC4Core;

namespace MC4File {
    #region SDF_Definitions
    public class SDF_Defines {
        public static byte SDF_MajorVersionNumber = 3;                  // include in S31, S30 header record
        public static byte SDF_MinorVersionNumber = 0;                  // include in S31, S30 header record
        /// <summary>
        /// These fields are static but not readonly, so assigning one at runtime changes the
        /// defaults of objects created afterwards. This value sizes RecPreview and sets the loop
        /// count in the S3100 header's read and write, so changing it changes the header length and
        /// the offsets of every later field.
        /// </summary>
        public static byte SDF_NumberOfPreviewRecords = 50;             // include in S31, S30 header record
        public static string SDF_ProductName = "CYNOVIA Synergy Totalizer";  // include in S31, S30 header record
        public static ushort SDF_ProductCode = 64;                      // include in S31, S30 header record

        // must match definitions in MC4Core!!!
        // group record categories
        public static byte SDF_RecordCategory_Config = 0;
        public static byte SDF_RecordCategory_History = 1;
        public static byte SDF_RecordCategory_Events = 2;
        public static byte SDF_RecordCategory_Realtime = 3;
        public static byte SDF_RecordCategory_Calibration = 4;

        // group record types
        public static byte SDF_ConfigRecType_System = 0;
        /// <summary>
        /// Config record types run from 0 to 10 through these constants, while the other
        /// categories' entries in RecordTypeList use literal type numbers that restart at 0. A type
        /// number therefore names a record only together with its category.
        /// </summary>
        public static byte SDF_ConfigRecType_ArchiveDef = 1;
        public static byte SDF_ConfigRecType_Flowrun = 2;
        public static byte SDF_ConfigRecType_Input = 3;
        public static byte SDF_ConfigRecType_Output = 4;
        public static byte SDF_ConfigRecType_DeviceID = 5;
        public static byte SDF_ConfigRecType_UserDefined = 6;
        public static byte SDF_ConfigRecType_EEPROMvars = 7;
        public static byte SDF_ConfigRecType_InfoRecords = 8;
        public static byte SDF_ConfigRecType_Network = 9;
        public static byte SDF_ConfigRecType_Archive = 10;
        
        // ALL our group record types, irregardless of synergy or MCT
        public static List<RecordTypeStruct> RecordTypeList = new List<RecordTypeStruct>() {
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_System, "SystemConfig", "System Configuration Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_ArchiveDef, "ArchiveConfig", "Archive Record Definition"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_Flowrun, "FlowrunConfig", "Flowrun Configuration Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_Input, "InputConfig", "Input Related Configuration Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_Output, "OutputConfig", "Output Related Configuration Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_DeviceID, "DeviceIDConfig", "Device Identification Configuration"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_UserDefined, "UserDefined", "User Defined Configuration Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_EEPROMvars, "EEPROMVars", "EEPROM Variables Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_InfoRecords, "InfoRecords", "Individual Tag Records"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_Network, "Network", "Network/Security Configuration Data"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Config, SDF_Defines.SDF_ConfigRecType_Archive, "Archive", "Archive Configuration"),

            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_History, 0, "IntervalHistory", "Interval History Logs"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_History, 1, "DailyHistory", "Daily History Logs"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_History, 2, "IntervalSDHistory", "Single Contract Day of Interval Logs"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_History, 3, "TriggeredHistory", "Triggered History Logs"),

            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Events, 0, "OldEventsAlarms", "Event/Alarm Logs (Legacy Format)"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Events, 1, "UserChange", "User Change Logs"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Events, 2, "EventsAlarms", "Event/Alarm Logs"),

            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Realtime, 0, "Snapshot", "Snapshot Report"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Realtime, 1, "RTUserDefined", "Real Time User Defined Registers"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Realtime, 2, "StatusRegisters", "Real Time Status Registers"),

            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Calibration, 0, "CalibrRecs", "Calibration Records"),
            new RecordTypeStruct(SDF_Defines.SDF_RecordCategory_Calibration, 1, "CalibrConfig", "Calibration Related Config Data"),
        };

    }

    /// <summary>
    /// One row of RecordTypeList. Each (category, type) pair appears once in that table, so a
    /// lookup must match both bytes: category 1 with type 1 is DailyHistory, while category 2 with
    /// type 1 is UserChange.
    /// </summary>
    public class RecordTypeStruct {
        public byte RecordCategory = 0;
        public byte RecordType = 0;
        public string Name = "";
        public string Description = "";

        public RecordTypeStruct(byte ACat, byte AType, string AName, string ADesc) {
            this.RecordCategory = ACat;
            this.RecordType = AType;
            this.Name = AName;
            this.Description = ADesc;
        }
    }

    #endregion

    #region SDF_HEADER

    /// <summary>
    /// The serialized base header is 49 bytes: 4 indicator bytes, a 2-byte ByteCount, three 1-byte
    /// version fields, then two fixed 20-byte text arrays. PopulateFrom and AsByteArray must stay
    /// in the same field order, or files written here will not read back.
    /// </summary>
    public class SDF_HeaderRecord_Base {
        /// <summary>
        /// Holds the ASCII letters followed by a zero byte by default. PopulateFrom overwrites it
        /// with whatever four bytes sit at the start of the buffer, without comparing them.
        /// </summary>
        public byte[] IndicatorBytes = new byte[] { Convert.ToByte('S'), Convert.ToByte('D'), Convert.ToByte('F'), 0 };
        public UInt32 FileIndicator = 0;   // '0SDF" (NULL),SDF ASCII, NULL
        /// <summary>
        /// Being 16 bits wide, the value can range only from 0 to 65535.
        /// </summary>
        public UInt16 ByteCount = 0;   // of entire SDF file
        public byte MajorVersionNumber = SDF_Defines.SDF_MajorVersionNumber;

        public byte MinorVersionNumber = SDF_Defines.SDF_MinorVersionNumber;
        public byte RegisterTableVersion = 0;   // must match Modbus Register database version
        /// <summary>
        /// AsByteArray writes the whole array and PopulateFrom copies exactly its Length. Shorter
        /// text must be padded inside these 20 bytes; replacing the array with one of another size
        /// shifts every later field.
        /// </summary>
        public byte[] ApplicationName = new byte[20];   // ASCII, 20 bytes max
        public byte[] ApplicationVersion = new byte[20]; // ASCII, 20 bytes max

        /// <summary>
        /// Reads the fields at consecutive positions from dataindex and returns 49 for the default
        /// array sizes. Multi-byte integers are decoded by BitConverter in the machine's byte
        /// order. A buffer too short for all 49 bytes makes Array.Copy or BitConverter throw
        /// part-way through, leaving the fields read so far already overwritten.
        /// </summary>
        public virtual int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            Array.Copy(data, (dataindex + iIndex), IndicatorBytes, 0, IndicatorBytes.Length);
            iIndex += IndicatorBytes.Length;
            ByteCount = BitConverter.ToUInt16(data, (dataindex + iIndex));
            iIndex += 2;
            MajorVersionNumber = data[dataindex + iIndex];
            iIndex += 1;
            MinorVersionNumber = data[dataindex + iIndex];
            iIndex += 1;
            RegisterTableVersion = data[dataindex + iIndex];
            iIndex += 1;
            Array.Copy(data, (dataindex + iIndex), ApplicationName, 0, ApplicationName.Length);
            iIndex += ApplicationName.Length;
            Array.Copy(data, (dataindex + iIndex), ApplicationVersion, 0, ApplicationVersion.Length);
            iIndex += ApplicationVersion.Length;
            return iIndex;
        }
        /// <summary>
        /// Copies array contents into this object's own arrays rather than taking the source's
        /// references. Later edits to the source's name or version bytes therefore do not reach
        /// this object.
        /// </summary>
        public virtual void CopyFrom(SDF_HeaderRecord_Base source) {
            Array.Copy(source.IndicatorBytes, IndicatorBytes, IndicatorBytes.Length);
            this.ByteCount = source.ByteCount;
            this.MajorVersionNumber = source.MajorVersionNumber;
            this.MinorVersionNumber = source.MinorVersionNumber;
            this.RegisterTableVersion = source.RegisterTableVersion;
            Array.Copy(source.ApplicationName, this.ApplicationName, ApplicationName.Length);
            Array.Copy(source.ApplicationVersion, this.ApplicationVersion, ApplicationVersion.Length);
        }
        /// <summary>
        /// Builds the bytes in the same order and sizes that PopulateFrom consumes, so
        /// PopulateFrom(AsByteArray(), 0) reproduces the fields.
        /// </summary>
        public virtual byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(IndicatorBytes);
            data.AddRange(BitConverter.GetBytes(ByteCount));
            data.Add(MajorVersionNumber);
            data.Add(MinorVersionNumber);
            data.Add(RegisterTableVersion);
            data.AddRange(ApplicationName);
            data.AddRange(ApplicationVersion);
            return data.ToArray();
        }
    }

    /// <summary>
    /// Extends the base header with 114 more bytes: an 8-byte timestamp, 50 two-byte preview words
    /// (100 bytes), a 2-byte record count and a 4-byte CRC. With the default preview count the
    /// header is 163 bytes.
    /// </summary>
    public class SDF_HeaderRecord_S3100 : SDF_HeaderRecord_Base {
        public UInt64 FileTimeStamp = 0;   // YYDDMMHHMMSS
        /// <summary>
        /// The array length is fixed when the object is created, from whatever
        /// SDF_NumberOfPreviewRecords holds at that moment.
        /// </summary>
        public UInt16[] RecPreview = new UInt16[SDF_Defines.SDF_NumberOfPreviewRecords];   // 2 bytes per group record, total 100 bytes
        public RecordPreviewDecode RecPreviewDecoder = new RecordPreviewDecode();
        public UInt16 NumberOfDeviceRecords = 0;
        public UInt32 CRC = 0;          // 4 bytes, CRC-32 of header 
        public RealDateTimeDecode DateTimeDecoder = new RealDateTimeDecode();

        /// <summary>
        /// Calls the base reader first, so iIndex already equals 49 when the timestamp is read.
        /// Offsets continue from there, and the method returns 163 with the default sizes.
        /// </summary>
        public override int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = base.PopulateFrom(data, dataindex);
            FileTimeStamp = BitConverter.ToUInt64(data, dataindex + iIndex);
            iIndex += 8;
            for (int x = 0; x < SDF_Defines.SDF_NumberOfPreviewRecords; x++) {
                RecPreview[x] = BitConverter.ToUInt16(data, dataindex + iIndex);
                iIndex += 2;
            }
            NumberOfDeviceRecords = BitConverter.ToUInt16(data, dataindex + iIndex);
            iIndex += 2;
            CRC = BitConverter.ToUInt32(data, dataindex + iIndex);
            iIndex += 4;
            return iIndex;
        }
        /// <summary>
        /// The cast requires source to be an SDF_HeaderRecord_S3100 and throws InvalidCastException
        /// otherwise. RecPreview is copied using this object's array length, so a source with a
        /// shorter preview array makes Array.Copy throw.
        /// </summary>
        public override void CopyFrom(SDF_HeaderRecord_Base source) {
            base.CopyFrom(source);
            SDF_HeaderRecord_S3100 src = (SDF_HeaderRecord_S3100)source;
            FileTimeStamp = src.FileTimeStamp;
            Array.Copy(src.RecPreview, RecPreview, RecPreview.Length);
            NumberOfDeviceRecords = src.NumberOfDeviceRecords;
            CRC = src.CRC;
        }
        /// <summary>
        /// Appends the extension fields after the base bytes. The CRC therefore lands in the last
        /// four bytes, which CalculateCRC relies on.
        /// </summary>
        public override byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(base.AsByteArray());
            data.AddRange(BitConverter.GetBytes(FileTimeStamp));
            for (int x = 0; x < SDF_Defines.SDF_NumberOfPreviewRecords; x++) {
                data.AddRange(BitConverter.GetBytes(RecPreview[x]));
            }
            data.AddRange(BitConverter.GetBytes(NumberOfDeviceRecords));
            data.AddRange(BitConverter.GetBytes(CRC));
            return data.ToArray();
        }
        /// <summary>
        /// Serializes the header (163 bytes by default) and passes a length of 159, leaving out the
        /// trailing CRC field. The result does not depend on the CRC currently stored, so it can be
        /// computed and then assigned. Any field changed after that assignment leaves the stored
        /// value stale.
        /// </summary>
        public UInt32 CalculateCRC() {
            byte[] data = this.AsByteArray();
            return CRC32.CalcCRC(data, data.Length - 4, UInt32.MaxValue);
        }
    }

    #endregion

    #region SDF_FOOTER

    /// <summary>
    /// The footer is the four marker bytes alone, so PopulateFrom returns 4 and AsByteArray writes
    /// 4 bytes.
    /// </summary>
    public class SDF_FooterRecord {
        public byte[] EOFMarkerBytes = new byte[] { 0xCC, 0xDD, 0xEE, 0xFF };  // end of file indicator
        public UInt32 EndOfFileMarker;   // end of file indicator, "ÌÝîÿ"

        /// <summary>
        /// Copies the four bytes found at dataindex into EOFMarkerBytes as they are, without
        /// comparing them to the default marker.
        /// </summary>
        public int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            Array.Copy(data, (dataindex + iIndex), EOFMarkerBytes, 0, EOFMarkerBytes.Length);
            iIndex += EOFMarkerBytes.Length;
            return iIndex;
        }
        public void CopyFrom(SDF_FooterRecord source) {
            Array.Copy(source.EOFMarkerBytes, EOFMarkerBytes, EOFMarkerBytes.Length);
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(EOFMarkerBytes);
            return data.ToArray();
        }
    }

    #endregion

    #region SDF_DEVICE_RECORD

    /// <summary>
    /// The serialized device-record header is 124 bytes: a 2-byte ByteCount, two 8-byte timestamps,
    /// 4 bytes of flags, a 100-byte text field and a 2-byte group count.
    /// </summary>
    public class SDF_DeviceRecordHeader {
        public UInt16 ByteCount = 0;
        public UInt64 StartTimeStamp = 0; // product datetime data start yymmddhhmmss
        public UInt64 EndTimeStamp = 0;   // product datetime data end yymmddhhmmss
        /// <summary>
        /// The 32-bit value whose bit layout DataFlagDecode packs and unpacks.
        /// </summary>
        public UInt32 DataFlags = 0;
        public byte[] TextField = new byte[100];    // textfield from register group, or PeriodType struct
        /// <summary>
        /// SDF_DeviceRecord uses this count to decide how many group records it reads, writes and
        /// copies. It must match the group list for serialization to work.
        /// </summary>
        public UInt16 NumberOfGroupRecords = 0;

        /// <summary>
        /// Returns 124 when TextField keeps its default 100-byte size.
        /// </summary>
        public int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            ByteCount = BitConverter.ToUInt16(data, dataindex + iIndex);
            iIndex += 2;
            StartTimeStamp = BitConverter.ToUInt64(data, dataindex + iIndex);
            iIndex += 8;
            EndTimeStamp = BitConverter.ToUInt64(data, dataindex + iIndex);
            iIndex += 8;
            DataFlags = BitConverter.ToUInt32(data, dataindex + iIndex);
            iIndex += 4;
            Array.Copy(data, (dataindex + iIndex), TextField, 0, TextField.Length);
            iIndex += TextField.Length;
            NumberOfGroupRecords = BitConverter.ToUInt16(data, dataindex + iIndex);
            iIndex += 2;
            return iIndex;
        }
        public void CopyFrom(SDF_DeviceRecordHeader source) {
            this.ByteCount = source.ByteCount;
            this.StartTimeStamp = source.StartTimeStamp;
            this.EndTimeStamp = source.EndTimeStamp;
            this.DataFlags = source.DataFlags;
            Array.Copy(source.TextField, this.TextField, TextField.Length);
            this.NumberOfGroupRecords = source.NumberOfGroupRecords;
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(ByteCount));
            data.AddRange(BitConverter.GetBytes(StartTimeStamp));
            data.AddRange(BitConverter.GetBytes(EndTimeStamp));
            data.AddRange(BitConverter.GetBytes(DataFlags));
            data.AddRange(TextField);
            data.AddRange(BitConverter.GetBytes(NumberOfGroupRecords));
            return data.ToArray();
        }
    }
    /// <summary>
    /// Holds the 4-byte CRC that closes each device record. SDF_DeviceRecord.CalculateCRC produces
    /// the value it stores here.
    /// </summary>
    public class SDF_DeviceRecordFooter {
        public UInt32 CRC = 0;          // 4 bytes, CRC-32 of device rec
        public int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            CRC = BitConverter.ToUInt32(data, dataindex + iIndex);
            iIndex += 4;
            return iIndex;
        }
        public void CopyFrom(SDF_DeviceRecordFooter source) {
            this.CRC = source.CRC;
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(CRC));
            return data.ToArray();
        }
    }

    #endregion

    #region SDF_GROUP_RECORD

    /// <summary>
    /// The serialized group header is 10 bytes: a 4-byte total size, 1-byte category, 1-byte type
    /// and 4-byte byte count.
    /// </summary>
    public class SDF_GroupRecordHeader {
        public UInt32 TotalSizeOfRecord = 0;  // must be xxhxx aligned
        public byte RecordCategory = 0;      // bin 00 xxxxxxb
        public byte RecordType = 0;          // bin 00 xxxxxxb
        /// <summary>
        /// In AddGroupRecord this is set to the length of the data block alone, while
        /// TotalSizeOfRecord gets the length of the whole serialized group record.
        /// </summary>
        public UInt32 ByteCount = 0;

        /// <summary>
        /// Returns 10, the fixed size of the fields read.
        /// </summary>
        public int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            TotalSizeOfRecord = BitConverter.ToUInt32(data, dataindex + iIndex);
            iIndex += 4;
            RecordCategory = data[dataindex + iIndex];
            iIndex += 1;
            RecordType = data[dataindex + iIndex];
            iIndex += 1;
            ByteCount = BitConverter.ToUInt32(data, dataindex + iIndex);
            iIndex += 4;
            return iIndex;
        }
        public void CopyFrom(SDF_GroupRecordHeader source) {
            this.TotalSizeOfRecord = source.TotalSizeOfRecord;
            this.RecordCategory = source.RecordCategory;
            this.RecordType = source.RecordType;
            this.ByteCount = source.ByteCount;
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(TotalSizeOfRecord));
            data.Add(RecordCategory);
            data.Add(RecordType);
            data.AddRange(BitConverter.GetBytes(ByteCount));
            return data.ToArray();
        }
    }
    /// <summary>
    /// Holds the 4-byte CRC that ends each group record.
    /// </summary>
    public class SDF_GroupRecordFooter {
        public UInt32 CRC = 0;          // 4 bytes, CRC-32 of group record
        public int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            CRC = BitConverter.ToUInt32(data, dataindex + iIndex);
            iIndex += 4;
            return iIndex;
        }
        public void CopyFrom(SDF_GroupRecordFooter source) {
            this.CRC = source.CRC;
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(CRC));
            return data.ToArray();
        }
    }

    #endregion

    #region SDF_INFO_RECORDS

    public class SDF_InfoRecordHeader {
        public UInt32 RecordCount;
        public UInt32 AttributeFlags;
        public UInt32 RecordSize;
    }

    #endregion

    #region SDF_DATAFLAGDECODE
    /// <summary>
    /// Unpacks a 32-bit flag word. Bits 0 to 17 are the Has flags, from HasSystemConfiguration up
    /// to HasTriggeredHistory. Index sits in bits 22 to 26, with IsSlave at bit 29, IsComplete at
    /// 30 and IsActiveOnly at 31. Bits 18 to 21, 27 and 28 carry nothing and are written as zero.
    /// </summary>
    public class DataFlagDecode {
        public bool IsActiveOnly = false;
        public bool IsComplete = false;
        public bool IsSlave = false;
        public int Index = 0;
        public bool HasSystemConfiguration = false;
        public bool HasArchiveConfiguration = false;
        public bool HasFlowrunConfiguration = false;
        public bool HasInputConfiguration = false;
        public bool HasOutputConfiguration = false;
        public bool HasCalibrations = false;
        public bool HasIntervalHistory = false;
        public bool HasDailyHistory = false;
        public bool HasEvents = false;
        public bool HasAlarms = false;
        public bool HasRealTimeHolding = false;
        public bool HasRealTimeUserDefined = false;
        public bool HasRealTimeStatus = false;
        public bool HasDeviceID = false;
        public bool HasUserDefinedConfiguration = false;
        public bool HasEEPROMvariables = false;
        public bool HasCalibrationRecords = false;
        public bool HasTriggeredHistory = false;
        public bool IsLocal {
            get {
                return !IsSlave;
            }
        }
        /// <summary>
        /// Reads from position 0 of the array, never from an offset, so the caller must pass an
        /// array that begins with the flag word. Returns 4.
        /// </summary>
        public int PopulateFrom(byte[] data) {
            int iIndex = 0;
            UInt32 iValue = BitConverter.ToUInt32(data, iIndex);
            iIndex += 4;
            SetValue(iValue);
            return iIndex;
        }
        /// <summary>
        /// Builds the word from the most significant end: each flag is added and the total shifted
        /// left. The extra 6-bit shift after IsSlave and the 5-bit shift after Index leave the
        /// unused gaps. Index is masked to 5 bits, so an Index of 33 is stored as 1.
        /// </summary>
        public UInt32 GetValue() {    // xxxxxxx xxx xxxxx xx xx xx xx xx xx xx x xx xx xx
            UInt32 RetVal = 0;
            RetVal = (uint)(IsActiveOnly == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(IsComplete == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(IsSlave == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal <<= 6;// xxxxxx
            RetVal += (uint)Index & 31;
            RetVal <<= 5;// xxxxx
            RetVal += (uint)(HasTriggeredHistory == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasCalibrationRecords == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasEEPROMvariables == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasUserDefinedConfiguration == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasDeviceID == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasRealTimeStatus == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasRealTimeUserDefined == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasRealTimeHolding == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasAlarms == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasEvents == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasDailyHistory == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasIntervalHistory == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasCalibrations == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasOutputConfiguration == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasInputConfiguration == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasFlowrunConfiguration == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasArchiveConfiguration == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasSystemConfiguration == true ? 1 : 0);
            return RetVal;
        }
        /// <summary>
        /// Reads from the least significant end in the reverse order of GetValue, so
        /// SetValue(GetValue()) restores every flag, with Index limited to 0..31. For 0x20400003 it
        /// sets HasSystemConfiguration and HasArchiveConfiguration from bits 0 and 1. Shifting
        /// right 22 times gives 129, and masking with 31 gives Index 1. Bit 29 sets IsSlave.
        /// </summary>
        public void SetValue(UInt32 value) {

            HasSystemConfiguration = (value & 0x1) == 0x1;      // xxxxxxx xxx xxxxx xx xx xx xx xx xx xx x
            value >>= 1;
            HasArchiveConfiguration = (value & 0x1) == 0x1;   // xxxxxxx xxx xxxxx xx xx xx xx xx xx xx x
            value >>= 1;
            HasFlowrunConfiguration = (value & 0x1) == 0x1;   // xxxxxxx xxx xxxxx xx xx xx xx xx xx x
            value >>= 1;
            HasInputConfiguration = (value & 0x1) == 0x1;     // xxxxxxx xxx xxxxx xx xx xx xx xx x
            value >>= 1;
            HasOutputConfiguration = (value & 0x1) == 0x1;    // xxxxxxx xxx xxxxx xx xx xx xx x
            value >>= 1;
            HasCalibrations = (value & 0x1) == 0x1;     // xxxxxxx xxx xxxxx xx xx xx xx
            value >>= 1;
            HasIntervalHistory = (value & 0x1) == 0x1;    // xxxxxxx xxx xxxxx xx xx xx x
            value >>= 1;
            HasDailyHistory = (value & 0x1) == 0x1;    // xxxxxxx xxx xxxxx xx xx xx
            value >>= 1;
            HasEvents = (value & 0x1) == 0x1;     // xxxxxxx xxx xxxxx xx xx x
            value >>= 1;
            HasAlarms = (value & 0x1) == 0x1;            // xxxxxxx xxx xxxxx xx x
            value >>= 1;
            HasRealTimeHolding = (value & 0x1) == 0x1;        // xxxxxxx xxx xxxxx xx
            value >>= 1;
            HasRealTimeUserDefined = (value & 0x1) == 0x1;    // xxxxxxx xxx xxxxx x
            value >>= 1;
            HasRealTimeStatus = (value & 0x1) == 0x1;   // xxxxxxx xxx xxxxx
            value >>= 1;
            HasDeviceID = (value & 0x1) == 0x1;          // xxxxxxx xxx xxxx
            value >>= 1;
            HasUserDefinedConfiguration = (value & 0x1) == 0x1;// xxxxxxx xxx xxx
            value >>= 1;
            HasEEPROMvariables = (value & 0x1) == 0x1;     // xxxxxxx xxx xx
            value >>= 1;
            HasCalibrationRecords = (value & 0x1) == 0x1; // xxxxxxx xxx x
            value >>= 1;
            HasTriggeredHistory = (value & 0x1) == 0x1;             // xxxxxxx xxx
            value >>= 1;
            value >>= 4;
            Index = (int)value & 31; // bits 22..26
            value >>= 7;
            IsSlave = (value & 0x1) == 0x1;  // x
            value >>= 1;
            IsComplete = (value & 0x1) == 0x1;        // x
            value >>= 1;
            IsActiveOnly = (value & 0x1) == 0x1;      // x
            value >>= 1;
        }
        /// <summary>
        /// Copies every field by value; the flags and Index are plain values, so nothing is shared
        /// with the source.
        /// </summary>
        public void CopyFrom(DataFlagDecode source) {
            IsActiveOnly = source.IsActiveOnly;
            IsComplete = source.IsComplete;
            IsSlave = source.IsSlave;
            Index = source.Index;
            HasSystemConfiguration = source.HasSystemConfiguration;
            HasArchiveConfiguration = source.HasArchiveConfiguration;
            HasFlowrunConfiguration = source.HasFlowrunConfiguration;
            HasInputConfiguration = source.HasInputConfiguration;
            HasOutputConfiguration = source.HasOutputConfiguration;
            HasCalibrations = source.HasCalibrations;
            HasIntervalHistory = source.HasIntervalHistory;
            HasDailyHistory = source.HasDailyHistory;
            HasEvents = source.HasEvents;
            HasAlarms = source.HasAlarms;
            HasRealTimeHolding = source.HasRealTimeHolding;
            HasRealTimeUserDefined = source.HasRealTimeUserDefined;
            HasRealTimeStatus = source.HasRealTimeStatus;
            HasDeviceID = source.HasDeviceID;
            HasUserDefinedConfiguration = source.HasUserDefinedConfiguration;
            HasEEPROMvariables = source.HasEEPROMvariables;
            HasCalibrationRecords = source.HasCalibrationRecords;
            HasTriggeredHistory = source.HasTriggeredHistory;
            Index = source.Index;
            IsSlave = source.IsSlave;
            IsComplete = source.IsComplete;
            IsActiveOnly = source.IsActiveOnly;
        }
        /// <summary>
        /// Writes the packed word from GetValue as 4 bytes in BitConverter order. This is the
        /// inverse of PopulateFrom.
        /// </summary>
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            UInt32 iValue = GetValue();
            data.AddRange(BitConverter.GetBytes(iValue));
            return data.ToArray();
        }
    }

    #endregion

    #region SDF_REALTIMEDECODE

    /// <summary>
    /// Splits an 8-byte timestamp in this byte order: day, month, a 2-byte year, hundredths,
    /// seconds, minutes and hour.
    /// </summary>
    public class RealDateTimeDecode {
        // 8 byte date time stamp: dd m y y y y s hh mm

        public byte Day = 0;          // 1 byte day 1..31
        public byte Month = 0;          // 1 byte month 1..12
        public UInt16 Year = 0;
        public byte Hundredth = 0;         // 1 byte hundredths 0..99  
        public byte Second = 0;         // 1 byte seconds 0..59
        public byte Minute = 0;         // 1 byte minutes 0..59
        public byte Hour = 0;          // 1 bytes hour 0..23

        /// <summary>
        /// Splits the value with BitConverter.GetBytes. On a little-endian machine, Day is
        /// therefore the least significant byte of the UInt64 and Hour the most significant, and
        /// AsUInt64 packs them back the same way.
        /// </summary>
        public void PopulateFrom(UInt64 AValue) {
            Byte[] DataArray = BitConverter.GetBytes(AValue);
            this.PopulateFrom(DataArray);
        }

        /// <summary>
        /// Reads from position 0 and needs at least 8 bytes; returns 8. Values are stored without
        /// range checking, so a month byte of 13 is kept as it is.
        /// </summary>
        public int PopulateFrom(byte[] data) {
            int iIndex = 0;
            Day = data[iIndex];
            iIndex += 1;
            Month = data[iIndex];
            iIndex += 1;
            Year = BitConverter.ToUInt16(data, iIndex);
            iIndex += 2;
            Hundredth = data[iIndex];
            iIndex += 1;
            Second = data[iIndex];
            iIndex += 1;
            Minute = data[iIndex];
            iIndex += 1;
            Hour = data[iIndex];
            iIndex += 1;
            return iIndex;
        }
        public void CopyFrom(RealDateTimeDecode source) {
            this.Day = source.Day;
            this.Month = source.Month;
            this.Year = source.Year;
            this.Hundredth = source.Hundredth;
            this.Second = source.Second;
            this.Minute = source.Minute;
            this.Hour = source.Hour;
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.Add(Day);
            data.Add(Month);
            data.AddRange(BitConverter.GetBytes(Year));
            data.Add(Hundredth);
            data.Add(Second);
            data.Add(Minute);
            data.Add(Hour);
            return data.ToArray();
        }
        /// <summary>
        /// Takes local time from DateTime.Now. Sub-second precision is dropped, so Hundredth is
        /// zero.
        /// </summary>
        public void SetNow() {
            DateTime Timenow = DateTime.Now;
            this.Day = (byte)Timenow.Day;          // 1 byte day 1..31
            this.Month = (byte)Timenow.Month;          // 1 byte month 1..12
            this.Year = (ushort)Timenow.Year;         // 2 bytes years 1992..2xxx
            this.Hour = (byte)Timenow.Hour;         // 1 bytes hour 0..23
            this.Minute = (byte)Timenow.Minute;       // 1 byte minutes 0..59
            this.Second = (byte)Timenow.Second;     // 1 byte seconds 0..59
            this.Hundredth = 0;  // always zero
        }
        /// <summary>
        /// Reverses PopulateFrom(UInt64): packs the 8 bytes from AsByteArray into one integer in
        /// BitConverter's byte order.
        /// </summary>
        public UInt64 AsUInt64() {
            byte[] DataArray = this.AsByteArray();
            return BitConverter.ToUInt64(DataArray, 0);
        }
    }
    #endregion

    #region SDF_PREVIEWRECORDDECODE

    /// <summary>
    /// Unpacks a 16-bit preview word. Bits 0 to 2 are HasInterval, HasDaily and HasEvent, bit 7 is
    /// IsActive, bits 8 to 12 are Index and bit 15 is IsSlave. Bits 3 to 6 and 13 to 14 are written
    /// as zero. For example, 0x8385 decodes as interval and event present, active, Index 3, slave.
    /// </summary>
    public class RecordPreviewDecode {
        public bool IsActive = false;      // 0x0080 set if data exists, else 0
        public bool IsSlave = false;       // 0x8000 is set if Slave dev, else master
        public int Index = 0;        // 0x1F00, 0..31 for ext arch id, else 0
        public bool HasInterval = false;   // 0x0001 set if exists, else 0
        public bool HasDaily = false;      // 0x0002 set if exists, else 0
        public bool HasEvent = false;      // 0x0004 set if exists, else 0

        public bool IsLocal {
            get {
                return !IsSlave;
            }
        }
        /// <summary>
        /// Reads the 2-byte word at position 0 of the array, not at an offset, and returns 2.
        /// </summary>
        public int PopulateFrom(byte[] data) {
            int iIndex = 0;
            UInt16 iValue = BitConverter.ToUInt16(data, iIndex);
            iIndex += 2;
            SetValue(iValue);
            return iIndex;
        }
        /// <summary>
        /// Packs from the most significant end, working in a uint and casting to UInt16 at the end.
        /// The 3-bit and 2-bit shifts together leave the five-bit gap below IsActive. Index is
        /// masked to 5 bits, so 35 is stored as 3.
        /// </summary>
        public ushort GetValue() {
            uint RetVal = 0;
            RetVal = (uint)(IsSlave == true ? 1 : 0);
            RetVal <<= 7;// xxxxxxx
            RetVal += (uint)Index & 31;
            RetVal <<= 1;// x
            RetVal += (uint)(IsActive == true ? 1 : 0);
            RetVal <<= 3;// xxx
            RetVal <<= 2;// xx
            RetVal += (uint)(HasEvent == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasDaily == true ? 1 : 0);
            RetVal <<= 1;// x
            RetVal += (uint)(HasInterval == true ? 1 : 0);
            return (UInt16)RetVal;
        }
        /// <summary>
        /// Mirrors GetValue from the least significant end. The 2-bit and 3-bit shifts skip bits 3
        /// to 6 before IsActive is read at bit 7, then the 7-bit shift skips Index and the unused
        /// bits to reach bit 15.
        /// </summary>
        public void SetValue(ushort value) {
            uint iValue = value;
            HasInterval = (iValue & 0x1) == 0x1;
            iValue >>= 1;
            HasDaily = (iValue & 0x1) == 0x1;
            iValue >>= 1;
            HasEvent = (iValue & 0x1) == 0x1;
            iValue >>= 2;
            iValue >>= 3;
            IsActive = (iValue & 0x1) == 0x1;
            iValue >>= 1;
            Index = (int)iValue & 31;
            iValue >>= 7;
            IsSlave = (iValue & 0x1) == 0x1;
            iValue >>= 1;
        }
        public void CopyFrom(RecordPreviewDecode source) {
            HasInterval = source.HasInterval;
            HasDaily = source.HasDaily;
            HasEvent = source.HasEvent;
            IsActive = source.IsActive;
            Index = source.Index;
            IsSlave = source.IsSlave;
        }
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            UInt16 iValue = GetValue();
            data.AddRange(BitConverter.GetBytes(iValue));
            return data.ToArray();
        }
    }
    #endregion

    #region SDF_MASTERRECORD

    /// <summary>
    /// A device record is its header, then header.NumberOfGroupRecords group records, then the CRC
    /// footer. That count, not the list size, decides what is serialized.
    /// </summary>
    public class SDF_DeviceRecord {
        public SDF_DeviceRecordHeader header = new SDF_DeviceRecordHeader();
        public List<SDF_GroupRecord> GroupRecords = new List<SDF_GroupRecord>();
        public SDF_DeviceRecordFooter footer = new SDF_DeviceRecordFooter();

        /// <summary>
        /// Clears each group record before emptying the list and replaces the header and footer
        /// with new instances. References to the old header or footer held elsewhere keep their old
        /// values.
        /// </summary>
        public void Clear() {
            header = null;
            header = new SDF_DeviceRecordHeader();
            foreach (SDF_GroupRecord GRec in GroupRecords) GRec.Clear();
            GroupRecords.Clear();
            footer = null;
            footer = new SDF_DeviceRecordFooter();
        }

        /// <summary>
        /// The order matters. TotalSizeOfRecord is taken from the group's serialized length only
        /// after recordsdata is assigned, and the group CRC is computed after its header fields are
        /// set. At device level, NumberOfGroupRecords must be raised before this.AsByteArray runs,
        /// because only that many groups are serialized. ByteCount is set before the device CRC,
        /// since CalculateCRC serializes the header that contains it. Every group added gets
        /// RecordType 0.
        /// </summary>
        public SDF_GroupRecord AddGroupRecord(GroupRecordCategory category, byte[] datablock) {
            SDF_GroupRecord newgrouprec = new SDF_GroupRecord();
            newgrouprec.header.RecordCategory = (byte)category;
            newgrouprec.header.RecordType = 0; //hopefully only one group record per category type
            newgrouprec.recordsdata = datablock;
            newgrouprec.header.TotalSizeOfRecord = (uint)newgrouprec.AsByteArray().Length;
            newgrouprec.header.ByteCount = (uint)datablock.Length;
            newgrouprec.footer.CRC = newgrouprec.CalculateCRC();
            GroupRecords.Add(newgrouprec);
            this.header.NumberOfGroupRecords = (ushort)(GroupRecords.Count);
            this.header.ByteCount = (ushort)(this.AsByteArray().Length);
            this.footer.CRC = this.CalculateCRC();
            return newgrouprec;
        }

        /// <summary>
        /// Reads the header, replaces the group list with NumberOfGroupRecords freshly read groups,
        /// then reads the footer. It returns 124 plus the bytes consumed by each group plus 4. The
        /// summed TotalSizeOfRecord values are only sent to the log and do not change the offsets.
        /// A header count larger than the data holds makes a group read throw.
        /// </summary>
        public int PopulateFrom(byte[] data, int dataindex) {
            int iIndex = 0;
            UInt32 iCumulativeGroupRecTotalSize = 0;
            iIndex += header.PopulateFrom(data, dataindex + iIndex);
            Raize.CodeSiteLogging.CodeSite.Send("- devicerecord header.ByteCount", (int)this.header.ByteCount);
            Raize.CodeSiteLogging.CodeSite.Send("- devicerecord header.NumberOfGroupRecords", (int)this.header.NumberOfGroupRecords);
            Raize.CodeSiteLogging.CodeSite.Send("- after devicerecord header, iIndex=", iIndex);
            GroupRecords.Clear();
            for (int y = 0; y < header.NumberOfGroupRecords; y++) {
                Raize.CodeSiteLogging.CodeSite.Write("GroupRecords index", y);
                Raize.CodeSiteLogging.CodeSite.AddSeparator();
                SDF_GroupRecord newgroup = new SDF_GroupRecord();
                iIndex += newgroup.PopulateFrom(data, dataindex + iIndex);
                GroupRecords.Add(newgroup);
                iCumulativeGroupRecTotalSize += newgroup.header.TotalSizeOfRecord;
                Raize.CodeSiteLogging.CodeSite.Write("CumulativeGroupRecTotalSizes", iCumulativeGroupRecTotalSize);
            }
            Raize.CodeSiteLogging.CodeSite.Send("- after devicerecord>grouprecords, iIndex=", iIndex);
            iIndex += footer.PopulateFrom(data, dataindex + iIndex);
            Raize.CodeSiteLogging.CodeSite.Send("- after devicerecord footer, iIndex=", iIndex);
            return iIndex;
        }
        /// <summary>
        /// Takes the group count from the freshly copied header and indexes source.GroupRecords by
        /// it. The source list must hold at least that many entries, or an
        /// ArgumentOutOfRangeException is thrown. Each group is copied into a new instance, so the
        /// lists do not share group objects.
        /// </summary>
        public void CopyFrom(SDF_DeviceRecord source) {
            header.CopyFrom(source.header);
            GroupRecords.Clear();
            for (int x = 0; x < header.NumberOfGroupRecords; x++) {
                SDF_GroupRecord newgroup = new SDF_GroupRecord();
                newgroup.CopyFrom(source.GroupRecords[x]);
                GroupRecords.Add(newgroup);
            }
            footer.CopyFrom(source.footer);
        }
        /// <summary>
        /// Writes the header, the first NumberOfGroupRecords groups and the footer. List entries
        /// beyond that count are left out, and a list shorter than the count throws.
        /// </summary>
        public byte[] AsByteArray() {
            List<byte> data = new List<byte>();
            data.AddRange(header.AsByteArray());
            for (int x = 0; x < header.NumberOfGroupRecords; x++) {
                data.AddRange(GroupRecords[x].AsByteArray());
            }
            data.AddRange(footer.AsByteArray());
            return data.ToArray();
        }
        /// <summary>
        /// Hashes every serialized byte except the last four, which hold the footer CRC itself. The
        /// result therefore covers the header, including its ByteCount, and all serialized groups.
        /// </summary>
        public UInt32 CalculateCRC() {
            byte[] data = this.AsByteArray();
            return CRC32.CalcCRC(data, data.Length - 4, UInt32.MaxValue);
        }
    }

    #endregion
}
