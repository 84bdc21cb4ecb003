/*
 * Models one group record as a header, a raw data block and a footer, serialized in that order.
 * PopulateFrom parses from an absolute offset, sizes the data block from the header's ByteCount,
 * and returns the number of bytes consumed. AsByteArray rebuilds those bytes, and CalculateCRC
 * covers all of them except the last four.
 */
using MC4Core;
using Raize.CodeSiteLogging;
using System;
using System.Collections.Generic;

namespace MC4File
{
    #region SDF_GroupRecord

    public class SDF_GroupRecord
    {
        public SDF_GroupRecordHeader  header = new SDF_GroupRecordHeader();
        public byte[]                 recordsdata;
        public SDF_GroupRecordFooter  footer = new SDF_GroupRecordFooter();

        /// <summary>
        /// Leaves recordsdata null, so data must be assigned before AsByteArray or CalculateCRC is
        /// called.
        /// </summary>
        public void Clear()
        {
            header = null;
            header = new SDF_GroupRecordHeader();

            recordsdata = null;

            footer = null;
            footer = new SDF_GroupRecordFooter();
        }

        #region Helpers
        public int PopulateFrom(byte[] data, int dataindex)
        {
            int iIndex = 0;
            // iIndex is relative to dataindex: with dataindex 200 and a header that consumes 16
            // bytes, the data is read from offset 216.
            iIndex += header.PopulateFrom(data, dataindex + iIndex);
            CodeSite.Send("- # grouprecord header.TotalSizeOfRecord", header.TotalSizeOfRecord);
            CodeSite.Send("- # grouprecord header.ByteCount", header.ByteCount);
            CodeSite.Send("- # after grouprecord header, iIndex=", iIndex);

            // Compares as long so that a large unsigned ByteCount cannot wrap around. A count
            // larger than the remaining bytes throws before any buffer is allocated.
            if ((long) header.ByteCount > (long) data.Length - (dataindex + iIndex))
                throw new ArgumentException("Group record byte count exceeds the remaining data length.");

            recordsdata = new byte[header.ByteCount];
            Array.Copy(data, dataindex + iIndex, recordsdata, 0, recordsdata.Length);
            iIndex += recordsdata.Length;
            CodeSite.Send("- # after grouprecord>data, iIndex=", iIndex);

            iIndex += footer.PopulateFrom(data, dataindex + iIndex);
            CodeSite.Send("- # after grouprecord footer, iIndex=", iIndex);

            return iIndex;
        }

        public void CopyFrom(SDF_GroupRecord source)
        {
            this.header.CopyFrom(source.header);

            // Copies into a new array, so the clone does not share the source buffer.
            // source.recordsdata must be non-null.
            this.recordsdata = new byte[source.recordsdata.Length];
            Array.Copy(source.recordsdata, this.recordsdata, this.recordsdata.Length);

            this.footer.CopyFrom(source.footer);
        }

        public byte[] AsByteArray()
        {
            var newarray = new List<byte>();
            newarray.AddRange(header.AsByteArray());
            newarray.AddRange(recordsdata);
            newarray.AddRange(footer.AsByteArray());

            return newarray.ToArray();
        }

        public uint CalculateCRC()
        {
            byte[] fullarray = AsByteArray();

            // Leaves the last four serialized bytes out, so the CRC of a 120-byte record covers
            // bytes 0 to 115.
            return CRC32.CalcCRC(fullarray, fullarray.Length - 4, 0xFFFFFFFF);  // sign returned is a 32 bit unsigned
        }
        #endregion
    }
    #endregion
}
