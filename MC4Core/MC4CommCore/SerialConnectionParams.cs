/*
 * Holds serial port settings with 9600 8N1 and slave address 1 as defaults, plus the command
 * timeout and retry counts for the protocol. It formats them as a short display string.
 */
using System.Globalization;
using System.IO.Ports;

namespace MC4CommCore
{
    /// <summary>
    /// Serial port settings and the protocol settings that go with them.
    /// </summary>
    public class SerialConnectionParams
    {
        /// <summary>
        /// Indexed by the baud index a device reports. MC4DeviceCore reads the same table.
        /// </summary>
        public static readonly int[] BaudRates = new int[] { 300, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200 };

        public string PortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public ushort SlaveAddress { get; set; } = 1;
        public int DeviceCommandTimeout { get; set; } = 1000;
        public int DeviceCommandRetries { get; set; } = 2;
        public int AggregateOperationRetries { get; set; } = 2;
        public bool IsBluetoothConnection { get; set; } = false;

        public void SetBaudRateByIndex(uint AIndex)
        {
            // The index must be 0 to 9; an index of 10 or more throws IndexOutOfRangeException.
            // For example, index 4 gives 9600.
            BaudRate = BaudRates[AIndex];
        }

        public static string ParityToLetter(Parity AParity)
        {
            // Takes the first letter of the enum name: None gives N, Even E, Odd O, Mark M, Space
            // S.
            return AParity.ToString().Substring(0, 1);
        }

        public static double StopBitsToNumber(StopBits AStopBits)
        {
            switch (AStopBits)
            {
                case StopBits.One: return 1;
                case StopBits.OnePointFive: return 1.5;
                case StopBits.Two: return 2;
                // StopBits.None, and any value not listed, gives 0.
                default: return 0;
            }
        }

        /// <summary>
        /// Port and settings, e.g. "/dev/ttyS0 9600,8,N,1".
        /// </summary>
        public override string ToString()
        {
            // The invariant culture keeps 1.5 stop bits as "1.5", even under a culture whose
            // decimal separator is a comma.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1},{2},{3},{4}", PortName, BaudRate, DataBits, ParityToLetter(Parity), StopBitsToNumber(StopBits));
        }

        public string ToCOMStringAndAddress()
        {
            // For example, "COM3 9600,8,N,1, Slave Address 1".
            return ToString() + ", Slave Address " + SlaveAddress;
        }
    }
}
