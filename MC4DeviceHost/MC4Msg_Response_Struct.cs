/*
 * Decodes struct-transfer replies. Both take a packet count from header byte Param2, and the CRC
 * reply then reads that many 32-bit values from the payload into a list.
 */
using System.Collections.Generic;
using System.IO;


namespace MC4Device_Host
{
    public class MC4MsgResponse_StructAccept : MC4MsgResponse
    {
        public byte TotalPacketCount=0;


        public MC4MsgResponse_StructAccept(byte[] AData) : base(AData)
        {
            this.TotalPacketCount = Param2;
        }
    }

    public class MC4MsgResponse_StructCRC : MC4MsgResponse
    {
        public byte TotalPacketCount = 0;
        public List<uint> CRCList = new List<uint>();

        public MC4MsgResponse_StructCRC(byte[] AData) : base(AData)
        {
            this.TotalPacketCount = Param2;


            var stream = new MemoryStream(this.PayloadBytes);
            var br = new BinaryReader(stream);

            // Param2 sets how many little-endian UInt32 values are read, so 3 reads 12 payload
            // bytes, and 0 leaves the list empty. With no catch here, a shorter payload throws
            // EndOfStreamException out of the constructor.
            for (int i = 0; i < this.TotalPacketCount; i++)
            {
                this.CRCList.Add(br.ReadUInt32());
            }
        }

        public override string ToString()
        {
            string temp = "";

            // Each value gets a leading space and eight hex digits, and Trim drops the first
            // space; an empty list prints CRC [].
            foreach (var item in this.CRCList) temp += string.Format(" {0:X8}", item);

            return base.ToString() + " >> CRC [" + temp.Trim() + "]";
        }
    }
}
