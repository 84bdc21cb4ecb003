/*
 * Holds reply types for transfer and ROM commands. Each constructor passes the raw message to the
 * base class, and where a class adds fields it copies the header bytes Param1 and Param2 into
 * them, reading nothing from the payload. Classes without fields only give a reply its own type.
 * The ToString overrides append the copied values to the base text.
 */
using System;

namespace MC4Device_Host
{
    public class MC4MsgResponse_InitiateReceive : MC4MsgResponse
    {
        /// <summary>
        /// Copied from the single byte Param2, so the count ranges from 0 to 255.
        /// </summary>
        public byte TotalPacketCount;

        public MC4MsgResponse_InitiateReceive(byte[] AData) : base(AData)
        {
            this.TotalPacketCount = Param2;
        }

        public override string ToString()
        {
            return String.Format("{0} >> TotalPacketCount [{1}]", base.ToString(), this.TotalPacketCount);
        }
    }

    public class MC4MsgResponse_InitiateSend : MC4MsgResponse
    {
        public byte TotalPacketCount;

        public MC4MsgResponse_InitiateSend(byte[] AData) : base(AData)
        {
            this.TotalPacketCount = Param2;
        }

        public override string ToString()
        {
            return String.Format("{0} >> TotalPacketCount [{1}]", base.ToString(), this.TotalPacketCount);
        }
    }

    /// <summary>
    /// Adds no fields or parsing, so all data comes from the base class and the type only
    /// distinguishes this reply from the others.
    /// </summary>
    public class MC4MsgResponse_PacketReceiveSync : MC4MsgResponse
    {
        public MC4MsgResponse_PacketReceiveSync(byte[] AData) : base(AData)
        {
        }
    }


    public class MC4MsgResponse_PacketReceive : MC4MsgResponse
    {
        public MC4MsgResponse_PacketReceive(byte[] AData) : base(AData)
        {
        }
    }


    public class MC4MsgResponse_PacketsSend : MC4MsgResponse
    {
        public byte CurrentPacketIndex;
        public byte TotalPacketCount;


        public MC4MsgResponse_PacketsSend(byte[] AData) : base(AData)
        {
            // Param1 becomes the index and Param2 the total. For example, Param1 2 and Param2 5
            // print as CurrentPacketIndex [2], TotalPacketCount [5].
            this.CurrentPacketIndex = Param1;
            this.TotalPacketCount = Param2;
        }

        public override string ToString()
        {
            return String.Format("{0} >> CurrentPacketIndex [{1}], TotalPacketCount [{2}]", base.ToString(), this.CurrentPacketIndex, this.TotalPacketCount);
        }
    }


    public class MC4MsgResponse_RangeSend : MC4MsgResponse
    {
        public byte CurrentPacketIndex;
        public byte TotalPacketCount;

        public MC4MsgResponse_RangeSend(byte[] AData) : base(AData)
        {
            // Decoded the same way as the packets-send reply, with Param1 giving the index and
            // Param2 the total.
            this.CurrentPacketIndex = Param1;
            this.TotalPacketCount = Param2;

        }

        public override string ToString()
        {
            return String.Format("{0} >> CurrentPacketIndex [{1}], TotalPacketCount [{2}]", base.ToString(), this.CurrentPacketIndex, this.TotalPacketCount);
        }
    }

    public class MC4MsgResponse_EraseROM : MC4MsgResponse
    {
        public MC4MsgResponse_EraseROM(byte[] AData) : base(AData)
        {
        }
    }


    public class MC4MsgResponse_ActivateROM : MC4MsgResponse
    {
        public MC4MsgResponse_ActivateROM(byte[] AData) : base(AData)
        {
        }
    }


}
