/*
 * Turns a raw byte stream into higher-level observables. One emits a timestamp each time a
 * three-byte start marker passes. The other collects the bytes from a start marker through an end
 * marker and hands them to MC4MsgResponseFactory as one response. Both keep a small ring buffer of
 * the latest bytes so a marker split across separate OnNext calls is still found. The state lives
 * inside Observable.Create, so each subscriber gets its own buffers. Source errors and completion
 * pass straight through, while an exception in the byte handler is logged and that byte is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Raize.CodeSiteLogging;

namespace MC4Device_Host.ExtensionMethods_Observable
{
    public static class ObservableExtensions
    {
        public static IObservable<DateTime> ExtractMessageMarkers(this IObservable<byte> source)
        {
            return Observable.Create<DateTime>(o =>
           {
               byte[] startmarker = new byte[3] { 0xDE, 0xCA, 0xFA };
               var startmarkerbuf = new byte[3];
               // Ring of the last three bytes. startmarkerbufindex is the slot the next byte goes
               // into.
               int startmarkerbufindex = 0;
               bool seenstartmarker = false;

               System.Diagnostics.Debug.Assert(source != null);
               return source
                      .Subscribe((b) =>
                      {
                          try
                          {
                              startmarkerbuf[startmarkerbufindex] = b;

                              // With b stored at index i, slot (i+2)%3 holds the previous byte and
                              // (i+1)%3 the one before it, so this tests the last three bytes in
                              // arrival order against the marker.
                              if (b == startmarker[2] &&
                                 startmarkerbuf[(startmarkerbufindex + 2) % 3] == startmarker[1] &&
                                 startmarkerbuf[(startmarkerbufindex + 1) % 3] == startmarker[0])
                              {
                                  seenstartmarker = true;
                              }

                              startmarkerbufindex = (startmarkerbufindex + 1) % 3;

                              if (seenstartmarker)
                              {
                                  System.Diagnostics.Debug.Assert(o != null);
                                  // One timestamp is emitted per marker match, taken when the
                                  // marker's last byte arrives.
                                  o.OnNext(DateTime.Now);
                                  seenstartmarker = false;
                              }
                          }
                          catch (Exception ex)
                          {
                              CodeSite.SendException($"ExtractMessageResponses", ex);
                          }
                      },
                  o.OnError,
                  o.OnCompleted);
           });
        }


        public static IObservable<MC4MsgResponse> ExtractMessageResponses(this IObservable<byte> source)
        {
            return Observable.Create<MC4MsgResponse>(o =>
           {
               byte[] startmarker = new byte[4] { 0x00, 0xDE, 0xCA, 0xFA };
               // Four-slot ring of the latest bytes, large enough to copy the whole four-byte
               // start window into a new message.
               var startmarkerbuf = new byte[4];
               int startmarkerbufindex = 0;
               bool seenstartmarker = false;

               byte[] endmarker = new byte[4] { 0x00, 0xCE, 0xFA, 0xEF };
               List<byte> messagebytes = new List<byte>();

               System.Diagnostics.Debug.Assert(source != null);
               return source
                      .Subscribe((b) =>
                      {
                          try
                          {
                              startmarkerbuf[startmarkerbufindex] = b;

                              // Only the last three marker bytes are compared. Slot (i+3)%4 is the
                              // previous byte and (i+2)%4 is the one before that.
                              if (b == startmarker[3] &&
                                 startmarkerbuf[(startmarkerbufindex + 3) % 4] == startmarker[2] &&
                                 startmarkerbuf[(startmarkerbufindex + 2) % 4] == startmarker[1])
                              {
                                  seenstartmarker = true;
                                  // A new match discards any partly collected message, so a start
                                  // marker seen mid-message restarts collection from that point.
                                  messagebytes.Clear();
                                  // These add the three bytes before b, oldest first. b itself is
                                  // appended below, so the message begins with the full four-byte
                                  // start window.
                                  messagebytes.Add(startmarkerbuf[(startmarkerbufindex + 1) % 4]);
                                  messagebytes.Add(startmarkerbuf[(startmarkerbufindex + 2) % 4]);
                                  messagebytes.Add(startmarkerbuf[(startmarkerbufindex + 3) % 4]);
                              }

                              startmarkerbufindex = (startmarkerbufindex + 1) % 4;

                              if (seenstartmarker)
                              {
                                  messagebytes.Add(b);
                                  var msglen = messagebytes.Count;

                                  //if we see the endmarker, this is a complete message
                                  //20 is min size response once we are synched to start

                                  if (msglen >= 20 &&
                                  messagebytes[msglen - 1] == endmarker[3] &&
                                  messagebytes[msglen - 2] == endmarker[2] &&
                                  messagebytes[msglen - 3] == endmarker[1] &&
                                  messagebytes[msglen - 4] == endmarker[0])
                                  {
                                      System.Diagnostics.Debug.Assert(o != null);
                                      // ToArray copies the bytes, so clearing messagebytes on the
                                      // next start match does not affect the response already
                                      // emitted.
                                      o.OnNext(MC4MsgResponseFactory.MakeMsgResponse(messagebytes.ToArray()));
                                      // From here on, bytes are ignored until the next start
                                      // marker.
                                      seenstartmarker = false;
                                  }
                              }
                          }
                          catch (Exception ex)
                          {
                              CodeSite.SendException($"ExtractMessageResponses", ex);
                          }
                      },
                  o.OnError,
                  o.OnCompleted);
           });
        }

    }
}
