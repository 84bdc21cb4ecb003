/*
 * Record for one sent message: its bytes and addressing, the responses collected so far, and a
 * stopwatch that decides completion and timeout.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Raize.CodeSiteLogging;
using MC4Core;

namespace MC4Device_Host
{
    class MC4MessageRec
    {
        public byte[] SentBytes;
        public int MessageID;
        public MC4AccessStructureID StructureID;
        public int SlaveAddress;
        public int[] BaudRates;
        public int ResponseBaudRate;
        public int UserSpecifiedTimeout;
        public int ExpectedResponseCount;
        public int ExtraTimeoutNeeded; //devicecontrol
        private int CompletionTimeout;
        public int MaximumMarkerWait; // veldavex
        public string MethodName;

        public List<MC4MsgResponse> Responses = new List<MC4MsgResponse>();

        public Stopwatch Timer = new Stopwatch();

        public void StartCompletionTimeout(int AMSec)
        {
            // Replaces Timer with a new running stopwatch, so elapsed time counts from this call.
            CompletionTimeout = AMSec;
            Timer = System.Diagnostics.Stopwatch.StartNew();
        }

        public void ResetTimer()
        {
            // With the timeout at 0 and the elapsed time reset to 0, IsTimeout reads false until
            // the timeout is started again.
            CompletionTimeout = 0;
            Timer.Reset();
        }

        public void StopTimer()
        {
            Timer.Stop();
        }

        public bool IsComplete
        {
            get
            {
                // This is an exact match, so more responses than expected also reads as not
                // complete.
                return Responses.Count == ExpectedResponseCount;
            }
        }

        public bool IsTimeout
        {
            get
            {
                // Example: after StartCompletionTimeout(500), this turns true once more than 500
                // ms have passed. StopTimer freezes the elapsed value.
                return (Timer.ElapsedMilliseconds > CompletionTimeout);
            }
        }


    }//msgrec


} //namespace
