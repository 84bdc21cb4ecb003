/*
 * Decodes a device-identity reply. The constructor hands the raw message to the base class, then
 * reads the payload bytes it exposes, in a fixed order, into public fields. The two string methods
 * render those fields for logging and display. Any read failure is logged through CodeSite and
 * swallowed, so fields not yet reached stay at zero.
 */
using System;
using System.IO;
using Raize.CodeSiteLogging;

namespace MC4Device_Host
{
    public class MC4MsgResponse_DeviceID : MC4MsgResponse
    {
        public ushort ProductCode = 0;
        public ushort RegisterTableVersion = 0;
        public uint SoftwareHashCode = 0;
        public uint HardwareHashCode = 0;
        public uint XMLHashCode = 0;

        public uint FirmwareVersion = 0;
        public uint SerialNumber1 = 0;
        public uint SerialNumber2 = 0;

        public ushort ActiveROMBankID = 0;
        public ushort ActivePortID = 0;
        public ushort ActivePortSettings = 0;
        public uint ActiveBaud = 0;

        public MC4MsgResponse_DeviceID(byte[] AData) : base (AData)
        {
            try
            {
                // The expected payload is 36 bytes: two 16-bit values, six 32-bit values, two
                // 16-bit values and one 32-bit value. BinaryReader reads little-endian, so leading
                // bytes 34 12 give ProductCode 0x1234.
                var stream = new MemoryStream(this.PayloadBytes);
                var br = new BinaryReader(stream);

                this.ProductCode = br.ReadUInt16();
                this.RegisterTableVersion = br.ReadUInt16();
                this.SoftwareHashCode = br.ReadUInt32();
                this.HardwareHashCode = br.ReadUInt32();
                this.XMLHashCode = br.ReadUInt32();


                this.FirmwareVersion = br.ReadUInt32();
                this.SerialNumber1 = br.ReadUInt32();
                this.SerialNumber2 = br.ReadUInt32();

                // One 16-bit word packs two values: the top bit is the ROM bank and the low 15
                // bits are the port. For example, 0x8003 gives ActivePortID 3 and ActiveROMBankID
                // 1, while 0x0003 gives port 3 on bank 0.
                ushort bankandport = br.ReadUInt16();
                this.ActivePortID = (ushort)(bankandport & 0x7FFF);
                this.ActiveROMBankID = (ushort)((bankandport & 0x8000) >> 15);
                this.ActivePortSettings = br.ReadUInt16();
                this.ActiveBaud = br.ReadUInt32();
            }
            catch (Exception ex)
            {
                // A payload shorter than 36 bytes raises EndOfStreamException at the first read
                // past its end. The exception is logged here and the object is still constructed,
                // with earlier fields set and later ones left at zero.
                CodeSite.SendException("MC4MsgResponse_DeviceID", ex);
            }
        }

        public override string ToString()
        {
            // Three format groups follow the base text. The hash codes and ActivePortSettings
            // appear as eight-digit hex, and the other fields appear in decimal.
            return String.Format("{0} >> ProductCode [{1}], RegTableVer [{2}], Firmware [{3}], SerialNum1 [{4}], SerialNum2 [{5}], ",
                                 base.ToString(),
                                 this.ProductCode, this.RegisterTableVersion, this.FirmwareVersion, this.SerialNumber1, this.SerialNumber2) + String.Format("ActiveROMBankID [{0}], ActivePortID [{1}], ActivePortSettings [{2:X8}], ActiveBaud [{3}], ",
                                 this.ActiveROMBankID, this.ActivePortID, this.ActivePortSettings, this.ActiveBaud) + String.Format("SoftwareHashCode [{0:X8}], HardwareHashCode [{1:X8}], XMLHashCode [{2:X8}]",
                                 this.SoftwareHashCode, this.HardwareHashCode, this.XMLHashCode);
        }

        /// <summary>
        /// More verbose - all values on individual lines.
        /// </summary>
        public string ToFormattedString()
        {
            // Header values from the base class come first, mostly in hex. A dashed line then
            // separates them from the decoded payload fields, which are printed one per line.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine(String.Format("Marker [{0:X8}]", this.StartMarker));
            sb.AppendLine(String.Format("Structure ID [{0:X4}]", this.StructureID));
            sb.AppendLine(String.Format("MessageID [{0:X4}]", this.MessageID));
            sb.AppendLine(String.Format("Params [{0:X2} {1:X2} {2:X2} {3:X2}]", this.Param1, this.Param2, this.Param3, this.Param4));
            sb.AppendLine(String.Format("PayloadSize [{0}]", this.PayloadSize));
            sb.AppendLine(String.Format("CRCValid [{0}]", this.CRCValid));
            sb.AppendLine("---------------------------------------");
            sb.AppendLine(String.Format("ProductCode [{0}]", this.ProductCode));
            sb.AppendLine(String.Format("RegTableVer [{0}]", this.RegisterTableVersion));
            sb.AppendLine(String.Format("Firmware [{0}]", this.FirmwareVersion));
            sb.AppendLine(String.Format("SerialNum1 [{0}]", this.SerialNumber1));
            sb.AppendLine(String.Format("SerialNum2 [{0}]", this.SerialNumber2));
            sb.AppendLine(String.Format("ActiveROMBankID [{0}]", this.ActiveROMBankID));
            sb.AppendLine(String.Format("ActivePortID [{0}]", this.ActivePortID));
            
            sb.AppendLine(String.Format("ActivePortSettings [{0:X8}]", this.ActivePortSettings));
            sb.AppendLine(String.Format("ActiveBaud [{0}]", this.ActiveBaud));
            sb.AppendLine(String.Format("SoftwareHashCode [{0:X8}]", this.SoftwareHashCode));
            sb.AppendLine(String.Format("HardwareHashCode [{0:X8}]", this.HardwareHashCode));
            sb.AppendLine(String.Format("XMLHashCode [{0:X8}]", this.XMLHashCode));

            return sb.ToString();
        }


    }
}
