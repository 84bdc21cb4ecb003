using System;

namespace MC4Core
{
    /// <summary>
    /// A device platform: product code, product revision and register table number, plus the
    /// firmware version it runs.
    /// </summary>
    public class TargetDevice
    {
        public static TargetDevice UnknownTarget { get; } = new TargetDevice(0, 0, 0);

        public uint ProductCode { get; set; }
        public uint ProductRev { get; set; }
        public uint RegisterTableNumber { get; set; }
        public float FirmwareVersion { get; set; }

        /// <summary>
        /// The name of the program that writes a new file's header.
        /// </summary>
        public string ApplicationName => MC4AssemblyInfo.EntryAssemblyInfo.Product ?? "";

        /// <summary>
        /// Code and revision as four hex digits each, an underscore, then the table number, the
        /// form that assembly names carry: code 0xA1, revision 2, table 3 gives "00A10002_3".
        /// </summary>
        public string TargetIDString => string.Format("{0:X4}{1:X4}_{2}", ProductCode, ProductRev, RegisterTableNumber);

        public TargetDevice(uint AProductCode, uint AProductRev, uint ARegisterTableNumber)
        {
            ProductCode = AProductCode;
            ProductRev = AProductRev;
            RegisterTableNumber = ARegisterTableNumber;
        }
    }
}
