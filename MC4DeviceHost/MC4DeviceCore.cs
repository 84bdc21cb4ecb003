/*
 * Drives an MC4 device over a serial channel through a retrying command layer built on one shared
 * channel and protocol pair. A lazily created singleton holds that pair together with the serial
 * settings, the command register image and the ROM image CRC structure. Assigning SerialParameters
 * pushes the address, timeout and attempt counts into the protocol. Reads run an initiate step,
 * then a bulk or per-packet fetch, then a transfer into packet registers. Writes run a prepare
 * step, a burst of packet writes, a CRC query that picks packets to resend, then an accept. Each
 * step counts down attempts and announces start and retry events through the DevExpress messenger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Raize.CodeSiteLogging;

using DevExpress.Mvvm;

using MC4CommCore;
using MC4Data_Host;
using MC4Core;
using MC4Device_Host.ExtensionMethods_Enum;

namespace MC4Device_Host
{
    /// <summary>
    /// Device proxy for MC4 hardware. The channel and protocol live in base-class fields. This
    /// class adds typed views of them, the settings, the register structures, and the retry
    /// wrappers that every higher-level read or write goes through.
    /// </summary>
    public class MC4DeviceCore : BaseDeviceProxy
    {
        /// <summary>
        /// Shared instance for DefaultCore. It is created lazily with no locking, so it should
        /// first be touched from one thread.
        /// </summary>
        protected static MC4DeviceCore _mc4devicecore = null;
        #region INSTANCE METHODS
        /// <summary>
        /// Returns one shared instance, building it on first access. Every later call returns that
        /// same object, so its settings, DeviceIDResponse, register images and CRC counters are
        /// seen by every caller.
        /// </summary>
        public static MC4DeviceCore DefaultCore
        {
            get
            {
                try
                {
                    if (_mc4devicecore == null)
                        _mc4devicecore = new MC4DeviceCore();
                    return _mc4devicecore;
                }
                finally
                {
                }
            }
        }
        #endregion
        #region INTERFACE ROWS
        /// <summary>
        /// Typed view over the base class's channel field, so base code and this class act on the
        /// same channel object.
        /// </summary>
        public MC4CommCore.SerialCommChannel CommChannel
        {
            // The base field is cast on every get. A channel of another type would throw
            // InvalidCastException here.
            get { return (MC4CommCore.SerialCommChannel)_BaseCommChannel; }
            // A null base field casts to null without error on the next get. That is the case the
            // CommChannel == null checks in the ID, read and write methods test for.
            set { _BaseCommChannel = value; }
        }

        /// <summary>
        /// Typed view over the base protocol field, cast on every get like CommChannel. It may be
        /// null, and the SerialParameters setter checks for that before pushing settings.
        /// </summary>
        public MC4CommProtocol CommProtocol
        {
            get { return (MC4CommProtocol)_BaseCommProtocol; }
            set { _BaseCommProtocol = value; }
        }

        /// <summary>
        /// The constructor sets this to a default object and the setter refuses null, so the getter
        /// returns a non-null value for the life of the instance.
        /// </summary>
        private MC4CommCore.SerialConnectionParams _SerialParameters;

        /// <summary>
        /// Assigning a whole object is what pushes settings into CommProtocol. Changing a member of
        /// the current object in place, as the express ID read does, updates only the stored
        /// settings and leaves the protocol as it was.
        /// </summary>
        public MC4CommCore.SerialConnectionParams SerialParameters
        {
            get { return _SerialParameters; }
            set
            {
                // A null value is ignored, so SerialParameters is never set to null through this
                // setter.
                if (value != null)
                {
                    // The old text is captured before assignment, so the log note is written only
                    // when the new settings format differently.
                    string oldParams = (_SerialParameters == null) ? "" : _SerialParameters.ToString();
                    _SerialParameters = value;
                    CodeSite.SendMsg(CodeSiteMsgType.Yellow, string.Format("MC4DeviceCore.SetSerialParameters = {0}", value));
                    // Without a protocol the new settings are only stored. They reach a protocol
                    // only through a later assignment made after one is attached.
                    if (CommProtocol != null)
                    {
                        CommProtocol.ProtocolSlaveAddress = value.SlaveAddress;
                        CommProtocol.DeviceCommandTimeout = value.DeviceCommandTimeout;
                        // The settings hold retry counts, while the protocol wants total attempts.
                        // 2 retries means 3 attempts.
                        CommProtocol.DeviceCommandAttempts = value.DeviceCommandRetries + 1;
                        CommProtocol.AggregateOperationAttempts = value.AggregateOperationRetries + 1;
                        CommProtocol.IsBluetoothConnection = value.IsBluetoothConnection;
                        // The note goes to the protocol's own log file rather than CodeSite. That
                        // log records a settings line only on a change, while the CodeSite message
                        // above is written on every assignment.
                        if (_SerialParameters.ToString() != oldParams)
                            CommProtocol.LogFile_Note(_SerialParameters.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Holds the reply from whichever of the three ID reads last succeeded. A failed read does
        /// not assign it, so the previous reply stays in place.
        /// </summary>
        public MC4MsgResponse_DeviceID DeviceIDResponse { get; set; } = null;
        #endregion
        #region NON-INTERFACE ROWS
        /// <summary>
        /// Reference to the baud rate table held by SerialConnectionParams. The express ID read
        /// turns the device's ActiveBaud code into a rate by indexing this table.
        /// </summary>
        private int[] baudrates = SerialConnectionParams.BaudRates;
        #endregion
        #region CONSTRUCTORS
        // for permanent debug code
        public bool SendDummyCRCToActivateROMIMage = false;
        public bool EraseROMImageBuffer = false;
        public bool AllPacketsTogether = false;
        /// <summary>
        /// The constructor wires the default channel and protocol together. SerialParameters starts
        /// as a fresh default object, so the setter's push to the protocol has not run yet.
        /// </summary>
        public MC4DeviceCore() : base()
        {
            CodeSite.EnterMethod("MC4DeviceCore ctor");
            _SerialParameters = new MC4CommCore.SerialConnectionParams();
            CommChannel = MC4CommCore.SerialCommChannel.Default;
            CommProtocol = MC4CommProtocol.Default;
            // The protocol is initialized on the channel just assigned, so both properties refer
            // to the same pair from the start.
            CommProtocol.Initialize(CommChannel);
            CodeSite.ExitMethod("MC4DeviceCore ctor");
        }
        #endregion
        #region DESTRUCTORS
        ~MC4DeviceCore()
        {
        }
        #endregion
        #region INSTANCE PROPERTY ACCESSOR METHODS

        /// <summary>
        /// Register image for device commands. WriteCommandRegisters_InRetryLoop fills its first
        /// five registers from a command and sends its packets. The same structure also supplies
        /// the packet CRC comparison and the whole-structure CRC for that write.
        /// </summary>
        public DAS_CommandRegisters DASCommandRegisters { get; set; } = new DAS_CommandRegisters();
        /// <summary>
        /// Receives the ROM image CRC list, packet by packet, when
        /// ReadStructureAsync_ROMImageCRCList runs.
        /// </summary>
        public DAS_ROMImageBufferCRCs DASROMImageBufferCRCs { get; set; } = new DAS_ROMImageBufferCRCs();
        /// <summary>
        /// Whole-image CRC sent by the activation command and logged as eight hex digits. Nothing
        /// in this class computes or assigns it.
        /// </summary>
        public uint ROMCRC = 0;
        public int PacketCRCErrorCount = 0;
        /// <summary>
        /// This class only ever clears the flag, in ResetInternalState.
        /// </summary>
        public bool ROMImageUploaded = false;

        #endregion  


        /// <summary>
        /// Clears the upload flag and the CRC error tally that accumulates across block writes.
        /// </summary>
        public void ResetInternalState()
        {
            ROMImageUploaded = false;
            PacketCRCErrorCount = 0;
        }

        /// <summary>
        /// Hands the call straight to the protocol's Abort. No fields are cleared here, so
        /// ROMImageUploaded and PacketCRCErrorCount keep their values until ResetInternalState is
        /// called.
        /// </summary>
        public void AbortCommunications()
        {
            CommProtocol.Abort();
        }

        /// <summary>
        /// Reads a whole structure in two phases. First an initiate step, with its own retry loop,
        /// learns the packet count. Then one of two packet readers, chosen by user settings,
        /// fetches the packets. Null comes back only when the initiate step runs out of attempts.
        /// When a packet reader exhausts its attempts, its exception leaves this method instead.
        /// </summary>
        public async Task<List<MC4MsgResponse>> ReadStructurePackets_WithRetries(MC4AccessStructureID AStructureID, int AInternalMaxAttempts = 0)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.ReadStructurePackets_WithRetries([{0:X4}])", (UInt16)AStructureID));
            // Listeners get one start notice, tagged with the structure ID, before the first
            // attempt, and a RetryStarted notice before each retry after that.
            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.InitiateSend, AStructureID));
            // A value of 0 means use the protocol's per-command attempt count. Any other value
            // overrides it for this read only.
            int iMaxAttempts = (AInternalMaxAttempts == 0) ? CommProtocol.DeviceCommandAttempts : AInternalMaxAttempts;
            int iAttemptsRemaining = iMaxAttempts;
            int iPacketCount = 0;
            try
            {
                int prsloopcount = 0;
                do
                {
                    prsloopcount++;
                    try
                    {
                        // Any exception from the protocol call, timeout included, lands in the
                        // catch below and costs one attempt. The exception's own details are not
                        // logged there.
                        MC4MsgResponse_InitiateSend PRSresponse = await CommProtocol.PrepareReadStructure(AStructureID);
                        // The packet total from the initiate response sizes the read that follows.
                        // It must be known before either read path runs.
                        iPacketCount = PRSresponse.TotalPacketCount;
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received >> {0}", PRSresponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError(string.Format("CommProtocol.PrepareReadStructure({0}) failed", AStructureID));
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        // With 3 attempts, the first failure announces RetryStarted with (0, 2)
                        // and the second with (1, 2). The third failure leaves none remaining,
                        // sends nothing and ends the loop.
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, prsloopcount - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                // Reaching zero means every attempt threw. A successful try breaks out with at
                // least one attempt left.
                if (iAttemptsRemaining == 0)
                {
                    DoCommStatus("Failed to initiate strucutre read - too many failed attempts");
                    return null;
                }

                List<MC4MsgResponse> responselist;
                // The user setting picks between one bulk streamed read and packet-by-packet
                // requests.
                if (UserOptionsHostService.Default.UserSettings.UsePacketStreaming)
                {
                    // The streaming reader fetches all packets in bulk and can then request
                    // missing ones by number. The other reader asks for each packet number in
                    // turn.
                    responselist = await ReadAllPackets_WithRetriesExt(AStructureID, iPacketCount);
                }
                else
                {
                    responselist = await ReadAllPacketsNoStreaming_WithRetries(AStructureID, iPacketCount);
                }

                // Each response is logged inside a nested trace block, and the list is then
                // returned unchanged.
                CodeSite.EnterMethod("Packets Received >>");
                foreach (MC4MsgResponse resp in responselist)
                    CodeSite.Send(CodeSiteMsgType.Orange, string.Format("{0}", resp));
                CodeSite.ExitMethod("Packets Received >>");

                return responselist;
            }
            finally
            {
                // The exit trace formats the ID through the enum, while the entry trace printed it
                // as four hex digits, so the two lines of a pair read differently.
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.ReadStructurePackets_WithRetries({0})", AStructureID));
            }
        }

        /// <summary>
        /// Routes each response's payload into the DASPacket it names and returns the total number
        /// of registers filled. An empty list returns 0 without touching any packet. A null list
        /// throws inside the try, so the exit trace is still written.
        /// </summary>
        public int TransferMessageResponsesToPacketRegisters(List<MC4MsgResponse> AResponseList, List<DASPacket> APackets)
        {
            CodeSite.EnterMethod("MC4DeviceCore.TransferMessageResponsesToPacketRegisters");
            try
            {
                int transferredcount = 0;
                for (int i = 0; i < AResponseList.Count; i++)
                {
                    // Param1 is a byte, so only packet numbers 1 to 255 can be addressed through
                    // it.
                    byte packetindex = AResponseList[i].Param1;
                    // Param1 carries a 1-based packet number, so packet 1 lands in APackets[0]. A
                    // Param1 of 0 or one above APackets.Count throws out of range, and the finally
                    // block still logs the exit.
                    CodeSite.Send(string.Format("packet index {0}, DAS packet register count {1}, Payload size {2}", packetindex, APackets[packetindex - 1].Registers.Count, AResponseList[i].PayloadBytes.Count()));
                    // Returns the sum of registers filled across all responses. Responses may come
                    // in any order because each one is routed by its own index.
                    transferredcount += APackets[packetindex - 1].PopulateRegistersFromPayloadExt(AResponseList[i].PayloadBytes);
                }
                return transferredcount;
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.TransferMessageResponsesToPacketRegisters");
            }
        }


        #region ASYNC AUTOMATION PROPERTY ACCESSOR METHODS
        /// <summary>
        /// Sends the structure-accept command carrying the host-computed CRC, retrying on
        /// exceptions. The reply is logged but not inspected, so true means the protocol call
        /// returned without throwing.
        /// </summary>
        public async Task<bool> AcceptStructure_InRetryLoop(MC4AccessStructureID AStructureID, UInt32 ACRC)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.AcceptStructure_InRetryLoop({0})", AStructureID));
            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.StructAccept, AStructureID));
            // Unlike ReadStructurePackets_WithRetries there is no per-call override here. The
            // budget always comes from the protocol setting.
            int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
            int iAttemptsRemaining = iMaxAttempts;
            try
            {
                int asloopcount = 0;
                do
                {
                    asloopcount++;
                    try
                    {
                        MC4MsgResponse_StructAccept ASresponse = await CommProtocol.AcceptStructure(AStructureID, ACRC);
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", asloopcount, ASresponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.AcceptStructure() failed");
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, asloopcount - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                // Failure is reported through DoCommStatus and returned as false rather than
                // thrown, so callers must check the result.
                if (iAttemptsRemaining == 0)
                {
                    DoCommStatus(string.Format("Failed on accept structure command [{0:X4}] - too many failed attempts", (UInt32)AStructureID));
                    return false;
                }
                return true;
            }
            finally
            {
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.AcceptStructure_InRetryLoop({0})", AStructureID));
            }
        }

        /// <summary>
        /// Runs only the initiate-read step and returns its full response, including the packet
        /// total, without reading any packets. Null means either the token was cancelled before a
        /// success or the attempts ran out, and the return value alone does not tell these apart.
        /// </summary>
        public async Task<MC4MsgResponse_InitiateSend> PrepareReadStructure_InRetryLoop(MC4AccessStructureID AStructureID, CancellationToken AToken)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.PrepareReadStructure_InRetryLoop([{0:X4}])", (UInt16)AStructureID));
            MC4MsgResponse_InitiateSend PRSresponse = null;
            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.InitiateSend, AStructureID));
            int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
            int iAttemptsRemaining = iMaxAttempts;
            try
            {
                int prsloopcount = 0;
                do
                {
                    // Cancellation is checked before each try. When cancelled, the method returns
                    // whatever response it has so far, which is null unless a try already
                    // succeeded.
                    if (AToken.IsCancellationRequested)
                        return PRSresponse;
                    prsloopcount++;
                    try
                    {
                        // The token is not passed into the protocol call. An attempt already under
                        // way finishes or fails before cancellation is noticed at the top of the
                        // next pass.
                        PRSresponse = await CommProtocol.PrepareReadStructure(AStructureID);
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", prsloopcount, PRSresponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.PrepareReadStructure() failed");
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, prsloopcount - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                // Reached only after a success break or after the attempts run out, because
                // cancellation returns earlier.
                if (iAttemptsRemaining == 0)
                {
                    DoCommStatus(string.Format("Failed to initiate structure read [{0:X4}] - too many failed attempts", (UInt32)AStructureID));
                    return null;
                }

                return PRSresponse;
            }
            finally
            {
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.PrepareReadStructure_InRetryLoop({0})", AStructureID));
            }
        }

        /// <summary>
        /// Opens a write session for the structure, announced as InitiateReceive, with the usual
        /// countdown retry. The reply is only logged, so true means the command went through
        /// without an exception.
        /// </summary>
        public async Task<bool> PrepareWriteStructure_InRetryLoop(MC4AccessStructureID AStructureID)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.PrepareWriteStructure_InRetryLoop([{0:X4}])", (UInt16)AStructureID));
            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.InitiateReceive, AStructureID));
            int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
            int iAttemptsRemaining = iMaxAttempts;
            try
            {
                int pwsloopcount = 0;
                do
                {
                    pwsloopcount++;
                    try
                    {
                        MC4MsgResponse_InitiateReceive PWSresponse = await CommProtocol.PrepareWriteStructure(AStructureID);
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", pwsloopcount, PWSresponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.PrepareWriteStructure() failed");
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, pwsloopcount - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                if (iAttemptsRemaining == 0)
                {
                    DoCommStatus(string.Format("Failed to initiate structure write [{0:X4}] - too many failed attempts", (UInt32)AStructureID));
                    return false;
                }
                return true;
            }
            finally
            {
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.PrepareWriteStructure_InRetryLoop({0})", AStructureID));
            }
        }

        /// <summary>
        /// Fetches the device's per-packet CRCs, compares them with AStructure's packets and
        /// returns how many differ. APacketList is the caller's resend list and is rewritten with
        /// the 0-based indexes of the packets that differ.
        /// </summary>
        public async Task<int> GetPacketCRCs_InRetryLoop(MC4AccessStructureID AStructureID, DAS_Base AStructure, List<byte> APacketList)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.GetPacketCRCs_InRetryLoop([{0:X4}])", (UInt16)AStructureID));
            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.StructCRC, AStructureID));
            int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
            int iAttemptsRemaining = iMaxAttempts;
            try
            {
                MC4MsgResponse_StructCRC GPCresponse = null;
                int gpcloopcount = 0;
                do
                {
                    gpcloopcount++;
                    try
                    {
                        // A call that returns null without throwing still breaks out of the loop.
                        // The null check after the loop turns that case into -1 as well.
                        GPCresponse = await CommProtocol.GetPacketCRCs(AStructureID);
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", gpcloopcount, GPCresponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.GetPacketCRCs() failed");
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, gpcloopcount - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                // -1 means the CRC list could not be fetched at all. Callers tell it apart from a
                // mismatch count of 0 or more and abort on it.
                if ((iAttemptsRemaining == 0) || (GPCresponse == null))
                {
                    DoCommStatus(string.Format("Failed to retrieve packet CRCs list [{0:X4}] - too many failed attempts", (UInt32)AStructureID));
                    return -1;
                }

                // The caller's list is cleared before it is refilled. On a zero-mismatch return it
                // is therefore left empty, and on a -1 return it is left untouched.
                APacketList.Clear();
                // The comparison runs against AStructure, the same structure whose packets the
                // caller just wrote. Its result holds packet numbers counted from 1.
                List<byte> crcmismatchlist = AStructure.CheckPacketCRCs(GPCresponse.CRCList);
                if (crcmismatchlist.Count > 0)
                {
                    CodeSite.Send(CodeSiteMsgType.Red, "CRC mismatch on packets: [" + string.Join(",", crcmismatchlist) + "]");
                    // CheckPacketCRCs reports packet numbers from 1, while the resend lists hold
                    // 0-based indexes. Mismatches on packets [2, 5] therefore become [1, 4], with
                    // a return value of 2.
                    foreach (byte index in crcmismatchlist)
                        APacketList.Add((byte)(index - 1));
                }
                // The returned count equals the number of entries just added to APacketList.
                return crcmismatchlist.Count;
            }
            finally
            {
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.GetPacketCRCs_InRetryLoop({0})", AStructureID));
            }
        }

        /// <summary>
        /// Opens the channel with the current SerialParameters, logs the effective protocol
        /// settings, turns each failing open result into an exception, and optionally reads the
        /// device ID. Any result other than the three checked below counts as a successful open.
        /// </summary>
        public async override Task ConnectToDeviceAsync(bool AReadDeviceID = false)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.ConnectToDeviceAsync({0})", AReadDeviceID));
            try
            {
                // The channel is opened before the result is checked, so the settings are logged
                // even when the open fails. Each failure code is mapped to its own exception type.
                MC4CommCore.CommChannelResult channelresult = await CommChannel.OpenAsync(SerialParameters);
                CodeSite.Send("** Post-Pad Write Packets With Zeros", CommProtocol.PadPacketWithZerosCount);
                CodeSite.Send("** Erase ROM Image Buffer", EraseROMImageBuffer);
                CodeSite.Send("** SlaveAddress", (int)CommProtocol.ProtocolSlaveAddress);
                CodeSite.Send("** DeviceCommandTimeout", CommProtocol.DeviceCommandTimeout);
                CodeSite.Send("** DeviceCommandAttempts", CommProtocol.DeviceCommandAttempts);
                CodeSite.Send("** AggregateOperationAttempts", CommProtocol.AggregateOperationAttempts);
                // ChannelNotAvailable becomes NullReferenceException and invalid settings become
                // ArgumentException. An open failure becomes InvalidOperationException carrying
                // the channel's LastException message, so callers can catch each case by type.
                if (channelresult == CommChannelResult.ChannelNotAvailable)
                    throw new NullReferenceException(channelresult.GetEnumDescription("ConnectToDeviceAsync"));
                else if (channelresult == CommChannelResult.InvalidConnectionParams)
                    throw new ArgumentException(channelresult.GetEnumDescription("ConnectToDeviceAsync"));
                else if (channelresult == CommChannelResult.OpenException)
                    throw new InvalidOperationException(channelresult.GetEnumDescription("ConnectToDeviceAsync") + ": " + CommChannel.LastException.Message);

                // A failed ID read propagates out of this method, and the channel opened above
                // stays open.
                if (AReadDeviceID)
                {
                    await GetDeviceIdentificationAsync();
                }
            }
            finally
            {
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.ConnectToDeviceAsync({0})", AReadDeviceID));
            }
        }

        /// <summary>
        /// Repeats the open, log and check sequence of ConnectToDeviceAsync. It is not an override,
        /// and it always ends with the express ID read.
        /// </summary>
        public async Task ExpressConnectToDeviceAsync()
        {
            CodeSite.EnterMethod("MC4DeviceCore.ExpressConnectToDeviceAsync");
            try
            {
                MC4CommCore.CommChannelResult channelresult = await CommChannel.OpenAsync(SerialParameters);
                CodeSite.Send("** Post-Pad Write Packets With Zeros", CommProtocol.PadPacketWithZerosCount);
                CodeSite.Send("** Erase ROM Image Buffer", EraseROMImageBuffer);
                CodeSite.Send("** SlaveAddress", (int)CommProtocol.ProtocolSlaveAddress);
                CodeSite.Send("** DeviceCommandTimeout", CommProtocol.DeviceCommandTimeout);
                CodeSite.Send("** DeviceCommandAttempts", CommProtocol.DeviceCommandAttempts);
                CodeSite.Send("** AggregateOperationAttempts", CommProtocol.AggregateOperationAttempts);
                // Uses the same result-to-exception mapping as ConnectToDeviceAsync, with this
                // method's name in the message text.
                if (channelresult == CommChannelResult.ChannelNotAvailable)
                    throw new NullReferenceException(channelresult.GetEnumDescription("ExpressConnectToDeviceAsync"));
                else if (channelresult == CommChannelResult.InvalidConnectionParams)
                    throw new ArgumentException(channelresult.GetEnumDescription("ExpressConnectToDeviceAsync"));
                else if (channelresult == CommChannelResult.OpenException)
                    throw new InvalidOperationException(channelresult.GetEnumDescription("ExpressConnectToDeviceAsync") + ": " + CommChannel.LastException.Message);

                // The express connect always reads the ID and then adopts the slave address and
                // baud the device reports.
                await GetDeviceIdentificationExpressAsync();
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.ExpressConnectToDeviceAsync");
            }
        }


        /// <summary>
        /// Closes the channel. Every close result except the one checked below is treated as
        /// success.
        /// </summary>
        public async override Task DisconnectDeviceAsync()
        {
            CodeSite.EnterMethod("MC4DeviceCore.DisconnectDeviceAsync");
            try
            {
                MC4CommCore.CommChannelResult channelresult = await CommChannel.CloseAsync();
                // The close result is compared with OpenException. LastException supplies the
                // message.
                if (channelresult == CommChannelResult.OpenException)
                    throw new InvalidOperationException(channelresult.GetEnumDescription("DisconnectDeviceAsync") + ": " + CommChannel.LastException.Message);
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.DisconnectDeviceAsync");
            }
        }

        /// <summary>
        /// Reads the device ID into DeviceIDResponse. The loop body runs once: success breaks out
        /// and failure rethrows. The method therefore returns true or throws, and never returns
        /// false.
        /// </summary>
        public async Task<bool> GetDeviceIdentificationAsync()
        {
            CodeSite.EnterMethod("MC4DeviceCore.GetDeviceIdentificationAsync");
            try
            {
                if (CommChannel == null)
                    throw new NullReferenceException("CommChannel is null");
                // IsConnected comes from the base proxy. Calling this before a connect throws a
                // plain Exception that names the method.
                if (!IsConnected)
                    throw new Exception("GetDeviceIdentificationAsync: not connected");

                int didloopcount = 0;
                do
                {
                    didloopcount++;
                    try
                    {
                        DeviceIDResponse = await CommProtocol.ReadDeviceID();
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", didloopcount, DeviceIDResponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.ReadDeviceID() failed");
                        // didloopcount is at least 1 by this point, so any failure is rethrown
                        // after logging.
                        if (didloopcount > 0)
                            throw;
                    }
                } while (true);

                return true;
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.GetDeviceIdentificationAsync");
            }
        }

        /// <summary>
        /// Same one-shot pattern as GetDeviceIdentificationAsync, using the protocol's broadcast ID
        /// read. It overrides the base proxy's method, so calls made through the base type also
        /// land here.
        /// </summary>
        public async override Task<bool> GetDeviceIdentificationBroadcastAsync()
        {
            CodeSite.EnterMethod("MC4DeviceCore.GetDeviceIdentificationBroadcastAsync");
            try
            {
                if (CommChannel == null)
                    throw new NullReferenceException("CommChannel is null");
                if (!IsConnected)
                    throw new Exception("GetDeviceIdentificationBroadcastAsync: not connected");

                int didloopcount = 0;
                do
                {
                    didloopcount++;
                    try
                    {
                        DeviceIDResponse = await CommProtocol.ReadDeviceIDBroadcast();
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", didloopcount, DeviceIDResponse));
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.ReadDeviceIDBroadcast() failed");
                        if (didloopcount > 0)
                            throw;
                    }
                } while (true);

                return true;
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.GetDeviceIdentificationBroadcastAsync");
            }
        }

        /// <summary>
        /// One-shot ID read that also copies the device's reported slave address and baud into
        /// SerialParameters. Like the other ID reads, it returns true or throws.
        /// </summary>
        public async Task<bool> GetDeviceIdentificationExpressAsync()
        {
            CodeSite.EnterMethod("MC4DeviceCore.GetDeviceIdentificationExpressAsync");
            try
            {
                if (CommChannel == null)
                    throw new NullReferenceException("CommChannel is null");
                if (!IsConnected)
                    throw new Exception("GetDeviceIdentificationExpressAsync: not connected");

                int didloopcount = 0;
                do
                {
                    didloopcount++;
                    try
                    {
                        DeviceIDResponse = await CommProtocol.ReadDeviceIDExpress();
                        CodeSite.Send(CodeSiteMsgType.Orange, string.Format("Received ({0}) >> {1}", didloopcount, DeviceIDResponse));
                        // The reported slave address and baud are written into the current
                        // SerialParameters object in place. The setter is not called, so
                        // CommProtocol's own slave address is not updated here.
                        SerialParameters.SlaveAddress = DeviceIDResponse.SlaveAddress;
                        // ActiveBaud from the device indexes the baudrates table. A value of 10 or
                        // more throws out of range inside the try and is logged and rethrown.
                        int baudrate = this.baudrates[DeviceIDResponse.ActiveBaud];
                        // Reached only after the lookup succeeds. If the lookup threw,
                        // DeviceIDResponse and SerialParameters.SlaveAddress already hold the new
                        // values while BaudRate keeps the old one.
                        SerialParameters.BaudRate = baudrate;
                        break;
                    }
                    catch
                    {
                        CodeSite.SendError("CommProtocol.ReadDeviceIDExpress() failed");
                        if (didloopcount > 0)
                            throw;
                    }
                } while (true);

                return true;
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.GetDeviceIdentificationExpressAsync");
            }
        }

        /// <summary>
        /// Requests every packet in one protocol call and retries the whole call until the reply
        /// holds exactly APacketCount responses. Exhausting DeviceCommandAttempts throws instead of
        /// returning.
        /// </summary>
        public async Task<List<MC4MsgResponse>> ReadAllPackets_WithRetries(MC4AccessStructureID AStructureID, int APacketCount)
        {
            CodeSite.Send(string.Format("### MC4DeviceCore.ReadAllPackets_WithRetries([{0:X4}], count: {1})", (UInt16)AStructureID, APacketCount));
            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.RangeSend, AStructureID));
            int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
            int iAttemptsRemaining = iMaxAttempts;
            int rapLoopCounter = 0;
            do
            {
                rapLoopCounter++;
                try
                {
                    // An APacketCount of 0 succeeds at once when the protocol returns an empty
                    // list. A null reply throws on Count and is handled as a failed attempt.
                    List<MC4MsgResponse> responses = await CommProtocol.ReadAllPackets(AStructureID, APacketCount);
                    // A short list counts as a failed attempt and is retried whole, so success
                    // always returns exactly APacketCount responses.
                    if (responses.Count == APacketCount)
                        return responses;
                    // Thrown only to reach the catch below, so a short reply is counted and
                    // announced exactly like a transport failure.
                    throw new Exception("Incomplete");
                }
                catch
                {
                    CodeSite.SendError("CommProtocol.ReadAllPackets() failed");
                    iAttemptsRemaining--;
                    CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                    if (iAttemptsRemaining > 0)
                        Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, rapLoopCounter - 1, iMaxAttempts - 1));
                }
            } while (iAttemptsRemaining > 0);

            if (iAttemptsRemaining == 0)
            {
                // Once attempts run out the method throws rather than returning.
                throw new Exception(string.Format("Unable to read all packets for structure ID [0x{0:X4}]", (UInt32)AStructureID));
            }

            return null;
        }


        /// <summary>
        /// Streaming read path. It takes the bulk result and, when packets are missing, asks for
        /// them by number, up to four per request, until all have arrived. A failure inside the
        /// bulk read or any group request throws out of this method.
        /// </summary>
        public async Task<List<MC4MsgResponse>> ReadAllPackets_WithRetriesExt(MC4AccessStructureID AStructureID, int APacketCount)
        {
            CodeSite.Send(string.Format("### MC4DeviceCore.ReadAllPackets_WithRetriesExt([{0:X4}], count: {1})", (UInt16)AStructureID, APacketCount));
            List<MC4MsgResponse> responses = await ReadAllPackets_WithRetries(AStructureID, APacketCount);
            if (responses.Count == APacketCount)
                return responses;

            // Packet numbers here are 1-based, from 1 to APacketCount.
            List<byte> packetstoread = new List<byte>();
            // For an APacketCount of 6 this builds [1..6]. If packets 2 and 5 came back in bulk,
            // the first group request asks for 1, 3, 4 and 6.
            for (int i = 0; i < APacketCount; i++)
                packetstoread.Add((byte)(i + 1));
            // Each bulk response is cast to the range-send type to read its packet number.
            // List.Remove does nothing for a number already taken out, so a duplicate response
            // leaves the list unchanged.
            foreach (MC4MsgResponse response in responses)
                packetstoread.Remove((response as MC4MsgResponse_RangeSend).CurrentPacketIndex);

            do
            {
                // Up to four outstanding packets are requested at once. Unused slots are sent as
                // 0.
                byte index1 = (packetstoread.Count > 0) ? packetstoread[0] : (byte)0;
                byte index2 = (packetstoread.Count > 1) ? packetstoread[1] : (byte)0;
                byte index3 = (packetstoread.Count > 2) ? packetstoread[2] : (byte)0;
                byte index4 = (packetstoread.Count > 3) ? packetstoread[3] : (byte)0;
                Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.PacketsSend, AStructureID));
                // The attempt budget starts fresh for each group request, so filling many gaps can
                // take well over DeviceCommandAttempts calls in total.
                int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
                int iAttemptsRemaining = iMaxAttempts;
                int rplLoopCounter = 0;
                do
                {
                    rplLoopCounter++;
                    try
                    {
                        List<MC4MsgResponse> newresponses = await CommProtocol.ReadPacketList(AStructureID, new byte[] { index1, index2, index3, index4 });
                        foreach (MC4MsgResponse response in newresponses)
                        {
                            // Group replies are appended after the bulk ones, so the returned list
                            // is not in packet order.
                            responses.Add(response);
                            // Each packet that arrives is removed from the outstanding list. The
                            // outer loop repeats until none remain or an inner retry budget runs
                            // out, which throws.
                            packetstoread.Remove((response as MC4MsgResponse_PacketsSend).CurrentPacketIndex);
                        }
                        break;
                    }
                    catch
                    {
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, rplLoopCounter - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                if (iAttemptsRemaining == 0)
                {
                    throw new Exception(string.Format("Unable to read all packets for structure ID [0x{0:X4}]", (UInt32)AStructureID));
                }
            } while (packetstoread.Count > 0);

            return responses;
        }

        /// <summary>
        /// Non-streaming read path. It requests packets 1 to APacketCount one per call, each with
        /// its own attempt budget, and collects them in that order. Only exceptions trigger a
        /// retry, and exhausting the budget for any packet throws.
        /// </summary>
        public async Task<List<MC4MsgResponse>> ReadAllPacketsNoStreaming_WithRetries(MC4AccessStructureID AStructureID, int APacketCount)
        {
            List<MC4MsgResponse> responses = new List<MC4MsgResponse>();
            // An APacketCount of 0 returns an empty list without sending anything. Packet numbers
            // come from a byte cast, so a 256th packet would be requested as 0.
            for (int i = 0; i < APacketCount; i++)
            {
                // Packets are requested one at a time with 1-based numbers. The remaining three
                // slots are 0.
                byte packetindex = (byte)(i + 1);
                Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.DeviceCommandStarted, MC4DASMessageType.PacketsSend, AStructureID));
                int iMaxAttempts = CommProtocol.DeviceCommandAttempts;
                int iAttemptsRemaining = iMaxAttempts;
                int rplLoopCounter = 0;
                do
                {
                    rplLoopCounter++;
                    try
                    {
                        List<MC4MsgResponse> newresponses = await CommProtocol.ReadPacketList(AStructureID, new byte[] { packetindex, 0, 0, 0 });
                        MC4MsgResponse response = newresponses.FirstOrDefault();
                        // A reply is kept only if its index matches the one requested. An empty or
                        // mismatched reply still ends the retries for that packet, so the returned
                        // list can be shorter than APacketCount.
                        if ((response != null) && (response.Param1 == packetindex))
                        {
                            responses.Add(response);
                        }
                        break;
                    }
                    catch
                    {
                        iAttemptsRemaining--;
                        CodeSite.Send("iAttemptsRemaining", iAttemptsRemaining);
                        if (iAttemptsRemaining > 0)
                            Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, rplLoopCounter - 1, iMaxAttempts - 1));
                    }
                } while (iAttemptsRemaining > 0);

                if (iAttemptsRemaining == 0)
                {
                    throw new Exception(string.Format("Unable to read all packets for structure ID [0x{0:X4}]", (UInt32)AStructureID));
                }
            }

            return responses;
        }

        /// <summary>
        /// Sends a device command by loading its five arguments into the command register
        /// structure. That structure then goes through the full write sequence: prepare, packet
        /// burst, CRC check with resends, then accept. A null or unconnected channel throws, and
        /// any stage that runs out of attempts returns false.
        /// </summary>
        public async Task<bool> WriteCommandRegisters_InRetryLoop(MC4DevCommand ACommand)
        {
            CodeSite.EnterMethod(string.Format("MC4DeviceCore.WriteCommandRegisters_InRetryLoop({0})", ACommand));
            // The five command arguments are copied into the first five registers before the
            // connection checks run. They stay set even if the method later throws or returns
            // false.
            DASCommandRegisters.AllRegistersList[0].Value = ACommand.Argument1;
            DASCommandRegisters.AllRegistersList[1].Value = ACommand.Argument2;
            DASCommandRegisters.AllRegistersList[2].Value = ACommand.Argument3;
            DASCommandRegisters.AllRegistersList[3].Value = ACommand.Argument4;
            DASCommandRegisters.AllRegistersList[4].Value = ACommand.Argument5;
            try
            {
                if (CommChannel == null)
                    throw new NullReferenceException("CommChannel is null");
                if (!IsConnected)
                    throw new Exception("WriteCommandRegisters_InRetryLoop: not connected");

                bool pwsresult = await PrepareWriteStructure_InRetryLoop(MC4AccessStructureID.CommandRegisters);
                if (!pwsresult)
                    return false;
                ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteCommandRegisters_InRetryLoop");
                // Holds 0-based positions in DASCommandRegisters.Packets, the same form
                // GetPacketCRCs_InRetryLoop writes back.
                List<byte> packetstowrite = new List<byte>();
                // The first pass sends every packet. Later passes send only the indexes that
                // GetPacketCRCs_InRetryLoop refilled into this same list.
                for (byte i = 0; i < DASCommandRegisters.Packets.Count; i++)
                    packetstowrite.Add(i);
                // Example with AggregateOperationAttempts 3 and four packets. Pass 1 writes
                // indexes 0 to 3. If packets 2 and 4 mismatch, the list becomes [1, 3] and pass 2
                // writes only those two. Mismatches still present after pass 3 end the loop with
                // crcsuccess false.
                int aggregateLoopCounter = 0;
                bool crcsuccess = false;
                do
                {
                    aggregateLoopCounter++;
                    // Every packet write in this pass sits between the Begin and End flow-control
                    // calls, so the block goes out as one transmit burst before the CRCs are
                    // queried.
                    CommProtocol.BeginTransmitBlockFlowControl();
                    foreach (byte index in packetstowrite)
                    {
                        // Packets are numbered from 1 on the wire, one above their list index.
                        byte packetindex = (byte)(index + 1);
                        // The payload is rebuilt from the registers on each pass, so a resend
                        // carries the current register values.
                        byte[] payload = DASCommandRegisters.Packets[index].GeneratePayloadFromRegisters();
                        // Command registers always use the streamed WritePacket form, whatever the
                        // packet streaming setting. ROM blocks switch on that setting.
                        await CommProtocol.WritePacket(MC4AccessStructureID.CommandRegisters, packetindex, payload);
                        ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteCommandRegisters_InRetryLoop");
                    }
                    CommProtocol.EndTransmitBlockFlowControl();

                    // The CRC check rewrites packetstowrite in place. The next loop pass then
                    // resends only the mismatched packets.
                    int crcmismatchcount = await GetPacketCRCs_InRetryLoop(MC4AccessStructureID.CommandRegisters, DASCommandRegisters, packetstowrite);
                    if (crcmismatchcount < 0)       // timeout - exit
                        return false;
                    if (crcmismatchcount == 0)    // success
                    {
                        crcsuccess = true;
                        break;
                    }
                    // Each mismatched packet will be sent again, so the progress total grows by
                    // that count to keep the bar consistent.
                    ProtocolProgressService.ProgressIncTotalSteps("MC4DeviceCore.WriteCommandRegisters_InRetryLoop", crcmismatchcount);
                    ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteCommandRegisters_InRetryLoop");
                } while (aggregateLoopCounter < CommProtocol.AggregateOperationAttempts);

                // crcsuccess stays false only when every pass ended with mismatches, and the
                // accept command is then never sent.
                if (!crcsuccess)
                    return false;
                // Accept is sent only once every packet CRC matches. The structure CRC is computed
                // from the same register values that were written.
                bool asresult = await AcceptStructure_InRetryLoop(MC4AccessStructureID.CommandRegisters, DASCommandRegisters.CalculateCRC());
                ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteCommandRegisters_InRetryLoop");
                return asresult;
            }
            finally
            {
                CodeSite.ExitMethod(string.Format("MC4DeviceCore.WriteCommandRegisters_InRetryLoop({0})", ACommand));
            }
        }

        /// <summary>
        /// Reads the device's ROM image CRC list into DASROMImageBufferCRCs. The register count
        /// from the transfer is discarded, so true means the packets were read and routed, not that
        /// every register was filled.
        /// </summary>
        public async Task<bool> ReadStructureAsync_ROMImageCRCList()
        {
            CodeSite.EnterMethod("MC4DeviceCore.ReadStructureAsync_ROMImageCRCList()");
            try
            {
                if (CommChannel == null)
                    throw new NullReferenceException("CommChannel is null");
                if (!IsConnected)
                    throw new Exception("GetDeviceDataStoreAsync: not connected");

                // A null list means the initiate step ran out of attempts. Nothing is transferred
                // in that case.
                List<MC4MsgResponse> responselist = await ReadStructurePackets_WithRetries(MC4AccessStructureID.ROMImageCRCList);
                if (responselist == null)
                    return false;

                // An out-of-range packet number in a response throws from here, and the exit trace
                // is still written.
                TransferMessageResponsesToPacketRegisters(responselist, DASROMImageBufferCRCs.Packets);
                return true;
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCore.ReadStructureAsync_ROMImageCRCList()");
            }
        }

        /// <summary>
        /// Sends the activate command with ROMCRC and reports each stage through DoCommStatus.
        /// There is no retry and no connection check. A protocol exception passes straight out, and
        /// the closing status lines and progress step run only after the send completes.
        /// </summary>
        public async Task InternalActivateROMImageAsync()
        {
            DoCommStatus("");
            DoCommStatus("> Sending ActivateROMImage message");
            DoCommStatus("> Waiting for reboot...");
            // ROMCRC is sent as is. It must be set before activation is called.
            CodeSite.Send(string.Format("### Sending valid CRC to ActivateROMIMage() [{0:X8}] ###", ROMCRC));
            DoCommStatus(string.Format("ROM Image CRC: {0:X8}", ROMCRC));
            await CommProtocol.ActivateROMImage(ROMCRC);
            DoCommStatus("");
            DoCommStatus("> Activation command sent");
            ProtocolProgressService.ProgressStep("MC4DeviceCore.InternalActivateROMImageAsync");
        }

        /// <summary>
        /// Public entry that forwards to InternalActivateROMImageAsync with nothing added.
        /// </summary>
        public async Task ActivateROMIMageAsync()
        {
            await InternalActivateROMImageAsync();
        }

        /// <summary>
        /// Uploads one ROM transfer block, using AROMblockindex as the structure ID, through the
        /// same prepare, write, CRC check and accept sequence as the command registers.
        /// progressindex and progresstotal only feed the mismatch status text. No channel or
        /// connection check is made here.
        /// </summary>
        public async Task<bool> WriteROMImageTransferBlock_InRetryLoop(MC4AccessStructureID AROMblockindex, DAS_ROM2KTransferBlock AStructure, int progressindex, int progresstotal)
        {
            bool pwsresult = await PrepareWriteStructure_InRetryLoop(AROMblockindex);
            if (!pwsresult)
                return false;
            ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteROMImageTransferBlock_InRetryLoop");
            int packetloopcount = 0;
            bool crcsuccess = false;
            List<byte> packetstowrite = new List<byte>();
            // Starts with every packet index, 0-based. Later passes hold only the indexes that
            // failed their CRC.
            for (byte i = 0; i < AStructure.Packets.Count; i++)
                packetstowrite.Add(i);
            // With AggregateOperationAttempts 2, a block whose CRC check reports mismatches on
            // both passes ends with crcsuccess false and is never accepted.
            do
            {
                packetloopcount++;
                CommProtocol.BeginTransmitBlockFlowControl();
                foreach (byte index in packetstowrite)
                {
                    // Packet numbers on the wire run from 1, one above the list index.
                    byte packetindex = (byte)(index + 1);
                    // Payloads are rebuilt from AStructure's registers on every pass, so a resent
                    // packet carries the current values.
                    byte[] payload = AStructure.Packets[index].GeneratePayloadFromRegisters();
                    // With streaming enabled, packets are written back to back. Otherwise each
                    // write goes through the synchronous variant.
                    if (UserOptionsHostService.Default.UserSettings.UsePacketStreaming)
                        await CommProtocol.WritePacket(AROMblockindex, packetindex, payload);
                    else
                        await CommProtocol.WritePacketSync(AROMblockindex, packetindex, payload);
                    ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteROMImageTransferBlock_InRetryLoop");
                }
                CommProtocol.EndTransmitBlockFlowControl();

                // The refilled list serves both as the resend set for the next pass and as the id
                // list in the status text below.
                int crcmismatchcount = await GetPacketCRCs_InRetryLoop(AROMblockindex, AStructure, packetstowrite);
                if (crcmismatchcount < 0)  		// timeout
                    return false;
                if (crcmismatchcount > 0)
                {
                    // The count accumulates across blocks and passes until ResetInternalState
                    // clears it.
                    PacketCRCErrorCount += crcmismatchcount;
                    CodeSite.Write("PacketCRCErrorCount", PacketCRCErrorCount);
                    // packetstowrite already holds the refilled 0-based indexes, so the ids shown
                    // here are one below the packet numbers sent on the wire.
                    DoCommStatus(string.Format("** Transfer block [{0:X4}] ({1} of {2}) - CRC mismatch on packet ids: [{3}]", (UInt16)AROMblockindex, progressindex, progresstotal, string.Join(",", packetstowrite)));
                    ProtocolProgressService.ProgressIncTotalSteps("MC4DeviceCore.WriteROMImageTransferBlock_InRetryLoop", crcmismatchcount);
                }
                else
                {
                    DoCommStatus(string.Format(">> Transfer block [{0:X4}] - all packets complete", (UInt16)AROMblockindex));
                    crcsuccess = true;
                    break;   // success
                }
                // A progress step marks the end of each pass that found mismatches.
                ProtocolProgressService.ProgressStep("MC4DeviceCore.WriteROMImageTransferBlock_InRetryLoop");
            } while (packetloopcount < CommProtocol.AggregateOperationAttempts);
            // PacketCRCErrorCount keeps every mismatch counted along the way, even when the block
            // fails.
            if (!crcsuccess)
            {
                DoCommStatus(string.Format("xx Failed to transfer block [{0:X4}] - too many CRC errors", (UInt16)AROMblockindex));
                return false;
            }
            // The block is only accepted after a pass with zero CRC mismatches.
            bool asresult = await AcceptStructure_InRetryLoop(AROMblockindex, AStructure.CalculateCRC());
            return asresult;
        }

        /// <summary>
        /// The result is whatever the service returns. This method neither reads nor sets this
        /// instance's ROM fields, such as ROMCRC or ROMImageUploaded.
        /// </summary>
        public async Task<bool> WriteROMImageAsync(System.IO.MemoryStream AROMStream, bool ADoActivatePhase = true)
        {
            // The upload is delegated to the service. ADoActivatePhase is not passed on.
            return await MC4DeviceCoreService.UploadROMImageAsync(AROMStream);
        }


        #endregion
    }
}
