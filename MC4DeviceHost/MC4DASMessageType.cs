namespace MC4Device_Host
{
    /// <summary>
    /// Defines the direction of the enumerated message type.
    /// Send = Device to Host (device sends/initiates)
    /// Receive = Host to Device (Host sends to device)
    /// </summary>
    public enum MC4DASMessageType : uint
    {
        // Calibrator to Device opcodes.
        DeviceID = 0xFACADE00,                      // Command type for DeviceIndentificationRequest
        /// <summary>
        /// Every opcode in this enum has 0xFACADE in its upper 24 bits, and only the low byte
        /// differs. Masking with 0xFF recovers that byte. The low bytes 0x0A-0x0D are the
        /// device-send operations.
        /// </summary>
        InitiateSend = 0xFACADE0A,                  // Initiate Send from one Device to another.
        RangeSend = 0xFACADE0B,                     // Send a range of records.
        /// <summary>
        /// Each packet is 72 bytes: 1 header byte followed by 71 data bytes.
        /// </summary>
        PacketsSend = 0xFACADE0C,                   // Device SEND of message packets (1 byte header, 71 byte Data) for "Send"
        /// <summary>
        /// The record ID of this command must be an MC4AccessStructureID value naming the structure
        /// whose CRC is checked.
        /// </summary>
        StructCRC = 0xFACADE0D,                     // Command to check CRC of accessible structure.  Record ID is set to structure AccessID you want checked.
       
        /// <summary>
        /// The low bytes 0x1A-0x1D are the receive operations, in which the host sends data to the
        /// device.
        /// </summary>
        InitiateReceive = 0xFACADE1A,               // Initiate Receive from one Device to another.
        PacketReceive = 0xFACADE1B,                 // Device RECEIVE of message packets (1 byte header, 71 byte Data) for "Receive"
        /// <summary>
        /// The record ID of this command carries the MC4AccessStructureID of the structure to copy.
        /// </summary>
        StructAccept = 0xFACADE1C,                  // Command to accept structure.  Record ID is set to structure AccessID you want copied.
        /// <summary>
        /// This packet size matches PacketReceive. The difference is that the transfer does not
        /// begin until a PacketsSend sync packet arrives.
        /// </summary>
        PacketReceiveSync = 0xFACADE1D,             // Device RECEIVE of message packets (1 byte header, 71 byte Data) for "Receive" with sync
                                                    // that waits for sync packet "PacketsSend" to start. 
        // PacketsSend (0xFACADE0C) terminates any Send transfer (status = TRANSFER_ERROR)

        EraseROM = 0xFACADE2A,              // 0xFACADE2A		Erase Sector Command
        /// <summary>
        /// The low bytes 0x2A-0x2B are the ROM image operations: erasing a sector and activating
        /// the loaded image.
        /// </summary>
        ActivateROM = 0xFACADE2B,           // 0xFACADE2B		Activate ROM Image Command
    }
}
