/*
 * Keeps one process-wide current SDFFile and its origin in static state, so callers share it
 * without passing it around. Creating, loading and header-only reading each replace File.
 * FileSource goes from NewFileUnsaved to NewFile on save, or to ExistingFile on load.
 * FileServiceEventMessage pairs a message type with an optional argument.
 */
using MC4Core;
using System.IO;

namespace MC4File
{
    public class FileServiceEventMessage
    {
        public FileServiceEventMessageType MsgType { get; set; }
        public object                     Argument { get; set; }

        public FileServiceEventMessage(FileServiceEventMessageType msgtype, object arg = null)
        {
            MsgType = msgtype;
            Argument = arg;
        }
    }

    public enum FileServiceEventMessageType
    {
        SRFFileOpened,
        SRFFileCreated,
        SDFFileCreated,
        SRFFileSaved,
        SDFFileSaved
    }

    public class SDFFileService
    {
        public static SDFFile File;
        public static SDFFileSource FileSource { get; set; }

        public static void CreateNewFile(TargetDevice target)
        {
            ClearFile();
            // The target values go straight into the SDFFile constructor, which builds the header
            // and CRCs.
            File = new SDFFile(target.ProductCode, target.ProductRev, target.RegisterTableNumber, target.FirmwareVersion);
            FileSource = SDFFileSource.NewFileUnsaved;
        }

        public static void SaveFile(string AFilename = "")
        {
            // An empty name keeps the current File.FileName. File must already exist, through
            // CreateNewFile or a load.
            if (AFilename != "") File.FileName = AFilename;

            File.SaveFile();

            FileSource = SDFFileSource.NewFile;
        }

        public static void LoadFileFromDisk(string AFileName)
        {
            ClearFile();

            File = new SDFFile();
            File.ReadFromFile(AFileName);

            FileSource = SDFFileSource.ExistingFile;
        }

        /// <summary>
        /// Reads only the header record. The buffer is sized from a freshly built header's
        /// serialized length, so this relies on the header having a fixed size. File is replaced by
        /// a model that holds no device records.
        /// </summary>
        public static TargetDevice ReadFileHeader(string AFileName)
        {
            using FileStream file = new FileStream(AFileName, FileMode.Open, FileAccess.Read);
            File = new SDFFile();
            File.FileName = AFileName;

            SDF_HeaderRecord_S3100 hdrrecord = File.Header as SDF_HeaderRecord_S3100;

            int bytelen = hdrrecord.AsByteArray().Length;
            byte[] databytes = new byte[bytelen];
            // ReadExactly throws EndOfStreamException when the file is shorter than one header.
            file.ReadExactly(databytes, 0, bytelen);
            file.Close();

            hdrrecord.PopulateFrom(databytes, 0);

            FileSource = SDFFileSource.ExistingFile;
            File.SetTargetInfoFromMC4FileHeader();
            return File.Target;
        }

        public static void ClearFile()
        {
            File = null;
            FileSource = SDFFileSource.None;
        }
    }
}
