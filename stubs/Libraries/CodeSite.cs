// Stand-in for the Raize CodeSite logging library, which no package registry serves. It holds
// only the members that this repository calls and writes each line through
// System.Diagnostics.Trace, so any trace listener a host adds receives the log.
using System;
using System.Diagnostics;

namespace Raize.CodeSiteLogging
{
    public enum CodeSiteMsgType
    {
        Orange, Red, Violet, Yellow
    }

    public static class CodeSite
    {
        public static void Send(string AMsg)
        {
            Trace.WriteLine(AMsg, "CodeSite");
        }

        public static void Send(string AMsg, object AValue)
        {
            Send(AMsg + " = " + AValue);
        }

        public static void Send(CodeSiteMsgType AMsgType, string AMsg)
        {
            Send("[" + AMsgType + "] " + AMsg);
        }

        public static void SendMsg(CodeSiteMsgType AMsgType, string AMsg)
        {
            Send(AMsgType, AMsg);
        }

        public static void SendError(string AMsg)
        {
            Send("Error: " + AMsg);
        }

        public static void SendException(Exception AException)
        {
            SendException("Exception", AException);
        }

        public static void SendException(string AMsg, Exception AException)
        {
            Send(AMsg + ": " + AException);
        }

        public static void EnterMethod(string AMethodName)
        {
            Send("Enter " + AMethodName);
        }

        public static void ExitMethod(string AMethodName)
        {
            Send("Exit " + AMethodName);
        }

        public static void Write(string AMsg, object AValue)
        {
            Send(AMsg, AValue);
        }

        public static void AddSeparator()
        {
            Send(new string('-', 40));
        }
    }
}
