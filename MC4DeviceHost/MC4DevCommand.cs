/*
 * Holds a device command as five 16-bit words: the first carries the command type and the
 * remaining four carry its arguments. Also defines an exception type for out-of-date firmware.
 */
using System;

namespace MC4Device_Host
{
    public class FirmwareOutOfDateException : Exception
    {
        public FirmwareOutOfDateException(string message) : base(message)
        {
        }
    }

    public class MC4DevCommand
    {
        /// <summary>
        /// Command is a view over Argument1 through a cast, so setting either one changes the
        /// other.
        /// </summary>
        public MC4DeviceCommandType Command
        {
            get { return (MC4DeviceCommandType)Argument1; }
            set { Argument1 = (UInt16)value; }
        }

        public UInt16 Argument1 = 0;
        public UInt16 Argument2 = 0;
        public UInt16 Argument3 = 0;
        public UInt16 Argument4 = 0;
        public UInt16 Argument5 = 0;

        private void Initialize()
        {
            Argument1 = 0;
            Argument2 = 0;
            Argument3 = 0;
            Argument4 = 0;
            Argument5 = 0;
        }

        public MC4DevCommand()
        {
            Initialize();
        }

        /// <summary>
        /// The args fill Argument2 to Argument5 in order. Extra args are ignored and missing ones
        /// stay 0, so (cmd, 7, 9) gives Argument2 = 7 and Argument3 = 9, leaving Argument4 and
        /// Argument5 at 0.
        /// </summary>
        public MC4DevCommand(MC4DeviceCommandType ACmdType, params UInt16[] args)
        {
            Initialize();
            Command = ACmdType;
            if (args.Length > 3)
                Argument5 = args[3];
            if (args.Length > 2)
                Argument4 = args[2];
            if (args.Length > 1)
                Argument3 = args[1];
            if (args.Length > 0)
                Argument2 = args[0];

        }
    }
}
