/*
 * Two exception types that carry only a message, so callers can catch a missing response and a
 * structure ID mismatch separately.
 */
using System;


namespace MC4Device_Host
{
    public class ProtocolResponseNotReceivedException : Exception
    {
        public ProtocolResponseNotReceivedException(string message) : base(message)
        {
        }

    }

    public class StructureIDMismatchException : Exception
    {
        public StructureIDMismatchException(string message) : base(message)
        {
        }

    }

} //namespace
