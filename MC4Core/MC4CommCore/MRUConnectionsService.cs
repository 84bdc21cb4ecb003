/*
 * Keeps a newest-first list of connections. Reconnecting with the same settings moves the entry to
 * the front instead of adding a second copy. The list is cut back to MaxItemCount after each add.
 */
using System.Collections.Generic;

namespace MC4CommCore
{
    public class MRUConnection
    {
        public ConnectionPortType PortType;
        public string PortName;
        public int BaudRate;
        public int DataBits;
        public string Parity;
        public double StopBits;
        public ushort SlaveAddress;
        public uint SerialNumber1;
        public uint SerialNumber2;

        /// <summary>
        /// The serial numbers are not compared, so the same settings used with a different device
        /// count as the same connection, and the newer entry replaces the older. A null AOther
        /// throws.
        /// </summary>
        public bool IsSameConnection(MRUConnection AOther)
        {
            return PortType == AOther.PortType && PortName == AOther.PortName && BaudRate == AOther.BaudRate &&
                   DataBits == AOther.DataBits && Parity == AOther.Parity && StopBits == AOther.StopBits &&
                   SlaveAddress == AOther.SlaveAddress;
        }
    }

    /// <summary>
    /// Most recently used connections, newest first, each connection once, at most MaxItemCount.
    /// </summary>
    public class MRUConnectionsService
    {
        public static MRUConnectionsService Default { get; } = new MRUConnectionsService();

        public int MaxItemCount { get; set; } = 10;
        public List<MRUConnection> Items { get; } = new List<MRUConnection>();

        public void AddToMRUList(ConnectionPortType APortType, string APortName, int ABaudRate, int ADataBits, string AParity,
                                 double AStopBits, ushort ASlaveAddress, uint ASerialNumber1, uint ASerialNumber2)
        {
            var item = new MRUConnection
            {
                PortType = APortType, PortName = APortName, BaudRate = ABaudRate, DataBits = ADataBits, Parity = AParity,
                StopBits = AStopBits, SlaveAddress = ASlaveAddress, SerialNumber1 = ASerialNumber1, SerialNumber2 = ASerialNumber2
            };
            // Removing matches before inserting keeps each connection once. For example, [A, B, C]
            // followed by adding B gives [B, A, C].
            Items.RemoveAll(x => x.IsSameConnection(item));
            Items.Insert(0, item);
            // With MaxItemCount 10 and 11 items, RemoveRange(10, 1) drops the oldest entry at the
            // end.
            if (Items.Count > MaxItemCount)
                Items.RemoveRange(MaxItemCount, Items.Count - MaxItemCount);
        }
    }
}
