using System.Runtime.CompilerServices;

namespace MC4Device_Host
{
    /// <summary>
    /// Upload compatibility switches for older firmware. All of them are off by default.
    /// </summary>
    public class UploadOptions
    {
        public int PadWritePacketWithZerosCount = 0;   //to enable firmware version upgrade from 1.10-> 1.12
        public bool SendDummyCRCToActivateROMImage = false;    //to enable firmware version upgrade from 1.10-> 1.12
        public bool EraseROMImageBuffer = false; //turn this on & the dummy CRC on for legacy firmware updates V1.09 -> 1.10
        public bool WriteAllPacketsTogether = false; //newer firmware does not need packets in separate commands
        public bool IsVerbose = false;
    }

}
