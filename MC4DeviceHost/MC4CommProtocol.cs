/*
 * Sends request frames to a device over a SerialCommChannel and matches the replies from the
 * channel's byte stream to the one waiting request. Initialize must run first, because it
 * subscribes OnResponse to the parsed replies. Each command builds a record with a new MessageID.
 * SendAndCollect publishes that record as _pending under _lock, writes it, then polls until it
 * completes, times out, sees a structure mismatch or is aborted. Meanwhile OnResponse, running on
 * the channel's read thread, fills the record. Because _pending is a single field, only one
 * awaited command can be outstanding at a time. Writes that need no reply go through Transmit and
 * can be held between BeginTransmitBlockFlowControl and EndTransmitBlockFlowControl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MC4CommCore;
using MC4Device_Host.ExtensionMethods_Observable;
using Raize.CodeSiteLogging;

namespace MC4Device_Host
{
    /// <summary>
    /// The protocol engine MC4DeviceCore drives. Each call sends the frame MC4ProtocolMessageHelper
    /// builds, with a new MessageID, and collects the replies for that MessageID from the
    /// channel's bytes. A reply with a bad CRC or for another message does not count; one for
    /// another structure fails the call with StructureIDMismatchException.
    /// </summary>
    public class MC4CommProtocol : BaseCommProtocol
    {
        /// <summary>
        /// Any device answers a frame sent to this address.
        /// </summary>
        public const ushort BroadcastAddress = 0xFFFF;

        public static MC4CommProtocol Default { get; } = new MC4CommProtocol();

        public ushort ProtocolSlaveAddress { get; set; } = 1;
        public int DeviceCommandTimeout { get; set; } = 1000;
        public int DeviceCommandAttempts { get; set; } = 3;
        public int AggregateOperationAttempts { get; set; } = 3;
        public bool IsBluetoothConnection { get; set; } = false;
        /// <summary>
        /// This many zero bytes are appended after each WritePacket and WritePacketSync frame; 0
        /// adds none.
        /// </summary>
        public int PadPacketWithZerosCount { get; set; } = 0;

        private SerialCommChannel _channel;
        private IDisposable _subscription;
        private readonly object _lock = new object();
        /// <summary>
        /// The record waiting for replies, or null when nothing waits. It is read and written under
        /// _lock because OnResponse runs on the read loop's thread.
        /// </summary>
        private MC4MessageRec _pending;
        /// <summary>
        /// Set by OnResponse when a reply carries the pending MessageID but names another
        /// structure. SendAndCollect clears it at each start.
        /// </summary>
        private MC4MsgResponse _mismatchedResponse;
        /// <summary>
        /// It is incremented before use, so the first MessageID is 1.
        /// </summary>
        private ushort _lastMessageID = 0;
        /// <summary>
        /// Non-null only between BeginTransmitBlockFlowControl and EndTransmitBlockFlowControl.
        /// While it is set, Transmit appends here instead of writing.
        /// </summary>
        private List<byte> _transmitBlock;

        public void Initialize(SerialCommChannel AChannel)
        {
            // Disposing the earlier subscription first keeps a second Initialize from delivering
            // each reply twice.
            _subscription?.Dispose();
            _channel = AChannel;
            _subscription = AChannel.ReceivedBytes.ExtractMessageResponses().Subscribe(OnResponse);
        }

        public void LogFile_Note(string ANote)
        {
            CodeSite.Send("MC4CommProtocol note: " + ANote);
        }

        public void Abort()
        {
            // Once raised, the flag makes the next CheckAbort throw and breaks any SendAndCollect
            // wait in progress. It stays raised until ResetAbortFlag.
            AbortFlag = AbortFlagStates.Triggered;
        }

        public void ResetAbortFlag()
        {
            AbortFlag = AbortFlagStates.None;
        }

        #region Commands
        public Task<MC4MsgResponse_DeviceID> ReadDeviceID()
        {
            return ReadDeviceIDAt(ProtocolSlaveAddress);
        }

        public Task<MC4MsgResponse_DeviceID> ReadDeviceIDBroadcast()
        {
            return ReadDeviceIDAt(BroadcastAddress);
        }

        private async Task<MC4MsgResponse_DeviceID> ReadDeviceIDAt(ushort ASlaveAddress)
        {
            var rec = NewMessageRec(MC4AccessStructureID.NoneSpecified);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_ReadDeviceID(ASlaveAddress, (ushort)rec.MessageID);
            // SendAndCollect throws when no reply came, so First() always has an element. A reply
            // of another type makes the cast throw InvalidCastException.
            return (MC4MsgResponse_DeviceID)(await SendAndCollect(rec)).First();
        }

        /// <summary>
        /// Asks at the broadcast address at each baud rate in turn, the port's own first, and
        /// leaves the port at the rate a device answered at.
        /// </summary>
        public async Task<MC4MsgResponse_DeviceID> ReadDeviceIDExpress()
        {
            // The port's current rate goes first, then the table in order, with Distinct dropping
            // the repeat. For example, a current 19200 gives 19200, 300, 1200, 2400, 4800, 9600,
            // 14400, 38400, 57600, 115200.
            int[] baudrates = new[] { _channel.BaudRate }.Concat(SerialConnectionParams.BaudRates).Distinct().ToArray();
            foreach (int baudrate in baudrates)
            {
                _channel.BaudRate = baudrate;
                try
                {
                    // Only a missing reply moves on to the next rate. An abort or a structure
                    // mismatch propagates at once.
                    return await ReadDeviceIDBroadcast();
                }
                catch (ProtocolResponseNotReceivedException)
                {
                    CodeSite.Send("ReadDeviceIDExpress: no answer at baud", baudrate);
                }
            }
            // When no rate gets an answer, the port is left at the last rate tried.
            throw new ProtocolResponseNotReceivedException("ReadDeviceIDExpress: no device answered at any baud rate");
        }

        public async Task<MC4MsgResponse_InitiateSend> PrepareReadStructure(MC4AccessStructureID AStructureID)
        {
            var rec = NewMessageRec(AStructureID);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_PrepareReadStructure(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID);
            return (MC4MsgResponse_InitiateSend)(await SendAndCollect(rec)).First();
        }

        public async Task<List<MC4MsgResponse>> ReadAllPackets(MC4AccessStructureID AStructureID, int APacketCount)
        {
            // APacketCount replies are expected, all under this one MessageID.
            var rec = NewMessageRec(AStructureID, APacketCount);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_ReadAllPackets(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID);
            return await SendAndCollect(rec);
        }

        /// <summary>
        /// Asks for up to four packets by their 1-based numbers; a 0 is an unused slot.
        /// </summary>
        public async Task<List<MC4MsgResponse>> ReadPacketList(MC4AccessStructureID AStructureID, byte[] APacketIndexes)
        {
            // The expected count is the number of nonzero slots; for example, {3, 7, 0, 0} expects
            // 2 replies. The array needs at least four elements, or the indexing below throws.
            var rec = NewMessageRec(AStructureID, APacketIndexes.Count(x => x != 0));
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_ReadPacketList(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID,
                                                                                APacketIndexes[0], APacketIndexes[1], APacketIndexes[2], APacketIndexes[3]);
            return await SendAndCollect(rec);
        }

        public async Task<MC4MsgResponse_StructCRC> GetPacketCRCs(MC4AccessStructureID AStructureID)
        {
            var rec = NewMessageRec(AStructureID);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_GetPacketCRCs(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID);
            return (MC4MsgResponse_StructCRC)(await SendAndCollect(rec)).First();
        }

        public async Task<MC4MsgResponse_InitiateReceive> PrepareWriteStructure(MC4AccessStructureID AStructureID)
        {
            var rec = NewMessageRec(AStructureID);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_PrepareWriteStructure(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID);
            return (MC4MsgResponse_InitiateReceive)(await SendAndCollect(rec)).First();
        }

        /// <summary>
        /// Sends a packet without waiting for its acknowledgement: the CRC query after the block
        /// checks every packet.
        /// </summary>
        public Task WritePacket(MC4AccessStructureID AStructureID, byte APacketIndex, byte[] APayload)
        {
            // This path bypasses SendAndCollect, so it checks for an abort itself.
            CheckAbort();
            // The record only advances the MessageID. It is never made pending, so OnResponse
            // drops any acknowledgement to this frame.
            var rec = NewMessageRec(AStructureID);
            // The padding follows the frame on the wire. For example, a count of 4 appends four
            // 0x00 bytes.
            Transmit(MC4ProtocolMessageHelper.MakeMessage_WritePacket(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID, APacketIndex, APayload).Concat(new byte[PadPacketWithZerosCount]).ToArray());
            return Task.CompletedTask;
        }

        public async Task<MC4MsgResponse_PacketReceiveSync> WritePacketSync(MC4AccessStructureID AStructureID, byte APacketIndex, byte[] APayload)
        {
            var rec = NewMessageRec(AStructureID);
            // The frame is padded the same way as in WritePacket, but this one waits for the
            // device's reply.
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_WritePacketSync(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID, APacketIndex, APayload).Concat(new byte[PadPacketWithZerosCount]).ToArray();
            return (MC4MsgResponse_PacketReceiveSync)(await SendAndCollect(rec)).First();
        }

        public async Task<MC4MsgResponse_StructAccept> AcceptStructure(MC4AccessStructureID AStructureID, uint ACRC)
        {
            var rec = NewMessageRec(AStructureID);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_AcceptStructure(ProtocolSlaveAddress, AStructureID, (ushort)rec.MessageID, ACRC);
            return (MC4MsgResponse_StructAccept)(await SendAndCollect(rec)).First();
        }

        public async Task<MC4MsgResponse_EraseROM> EraseROMImageBuffer()
        {
            var rec = NewMessageRec(MC4AccessStructureID.NoneSpecified);
            rec.SentBytes = MC4ProtocolMessageHelper.MakeMessage_EraseROMImageBuffer(ProtocolSlaveAddress, (ushort)rec.MessageID);
            return (MC4MsgResponse_EraseROM)(await SendAndCollect(rec)).First();
        }

        /// <summary>
        /// Waits for no reply: the device reboots into the new image.
        /// </summary>
        public Task ActivateROMImage(uint ACRC)
        {
            CheckAbort();
            var rec = NewMessageRec(MC4AccessStructureID.NoneSpecified);
            // If a transmit block is open, this frame is held and only goes out at
            // EndTransmitBlockFlowControl.
            Transmit(MC4ProtocolMessageHelper.MakeMessage_ActivateROMImage(ProtocolSlaveAddress, (ushort)rec.MessageID, ACRC));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The writes until EndTransmitBlockFlowControl are held and go out as one burst.
        /// </summary>
        public void BeginTransmitBlockFlowControl()
        {
            _transmitBlock = new List<byte>();
        }

        public void EndTransmitBlockFlowControl()
        {
            // The field is cleared before the write, so Transmit calls after this point write
            // directly again.
            var block = _transmitBlock;
            _transmitBlock = null;
            if (block != null && block.Count > 0)
                _channel.Write(block.ToArray());
        }
        #endregion

        #region Engine
        private MC4MessageRec NewMessageRec(MC4AccessStructureID AStructureID, int AExpectedResponseCount = 1)
        {
            // The slave address and timeout are captured now, so later changes to the properties
            // do not affect this record.
            return new MC4MessageRec
            {
                MessageID = ++_lastMessageID,
                StructureID = AStructureID,
                SlaveAddress = ProtocolSlaveAddress,
                ExpectedResponseCount = AExpectedResponseCount,
                UserSpecifiedTimeout = DeviceCommandTimeout
            };
        }

        private void CheckAbort()
        {
            // It throws before anything is written, so an aborted operation sends nothing more.
            if (AbortFlag == AbortFlagStates.Triggered)
                throw new OperationCanceledException("Communications aborted");
        }

        private void Transmit(byte[] ABytes)
        {
            if (_transmitBlock != null)
                _transmitBlock.AddRange(ABytes);
            else
                _channel.Write(ABytes);
        }

        /// <summary>
        /// Sends the record's bytes and waits until its expected replies are in. The timeout
        /// restarts with each reply, so a long stream of packets is not cut short. It gives the
        /// replies that came, and throws where none did.
        /// </summary>
        private async Task<List<MC4MsgResponse>> SendAndCollect(MC4MessageRec ARec)
        {
            CheckAbort();
            // Flushes any held writes first, so they reach the device ahead of this request.
            EndTransmitBlockFlowControl();
            lock (_lock)
            {
                // The record is set before the write, so a reply that arrives at once still finds
                // it.
                _pending = ARec;
                _mismatchedResponse = null;
                ARec.StartCompletionTimeout(ARec.UserSpecifiedTimeout);
            }
            try
            {
                _channel.Write(ARec.SentBytes);
                while (true)
                {
                    lock (_lock)
                    {
                        // The state is read under the same lock OnResponse takes, so a reply is
                        // either fully added or not yet seen.
                        if (ARec.IsComplete || ARec.IsTimeout || _mismatchedResponse != null || AbortFlag == AbortFlagStates.Triggered)
                            break;
                    }
                    await Task.Delay(2);
                }
            }
            finally
            {
                // Clearing in finally, even when the write throws, makes OnResponse drop any reply
                // that arrives after the wait.
                lock (_lock) _pending = null;
            }
            // An abort takes priority: the call throws even if some replies came in.
            CheckAbort();
            if (_mismatchedResponse != null)
                throw new StructureIDMismatchException(string.Format("Reply for structure [{0:X4}] to a command for [{1:X4}]", _mismatchedResponse.StructureID, (ushort)ARec.StructureID));
            // Fewer replies than expected are returned without error; only zero replies throws.
            // For example, a ReadAllPackets for 5 that gets 3 returns those 3.
            if (ARec.Responses.Count == 0)
                throw new ProtocolResponseNotReceivedException(string.Format("No reply to message [{0:X4}] within {1} ms", ARec.MessageID, ARec.UserSpecifiedTimeout));
            return ARec.Responses;
        }

        private void OnResponse(MC4MsgResponse AResponse)
        {
            lock (_lock)
            {
                // Replies that arrive when nothing waits, fail their CRC or carry another
                // MessageID are logged and ignored.
                if (_pending == null || !AResponse.CRCValid || AResponse.MessageID != (ushort)_pending.MessageID)
                {
                    CodeSite.Send("MC4CommProtocol: reply not taken", AResponse);
                    return;
                }
                // This reply is not added; the mismatch field ends the wait in SendAndCollect,
                // which then throws.
                if (AResponse.StructureID != (ushort)_pending.StructureID)
                {
                    _mismatchedResponse = AResponse;
                    return;
                }
                _pending.Responses.Add(AResponse);
                // Each reply restarts the timeout. For example, with 1000 ms and packets arriving
                // 300 ms apart, the wait lasts through the whole stream.
                _pending.StartCompletionTimeout(_pending.UserSpecifiedTimeout);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Stops reply delivery only; the channel itself stays open.
            _subscription?.Dispose();
            _subscription = null;
        }
        #endregion
    }
}
