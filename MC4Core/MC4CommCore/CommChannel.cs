/*
 * Opens a serial port, pushes each received byte into one observable stream, and writes outgoing
 * frames straight to the port. OpenAsync first closes any earlier port, then starts a background
 * read loop bound to the port it just opened, so a loop from an earlier open ends by itself once
 * that port closes. CloseAsync clears the port and marks the channel disconnected even when
 * closing throws. Subscribers to ReceivedBytes keep their subscription across reopens, because the
 * subject is readonly and is not completed in this class.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace MC4CommCore
{
    public enum CommChannelResult
    {
        [Description("Success")]
        Success,
        [Description("Communication channel not available")]
        ChannelNotAvailable,
        [Description("Invalid connection parameters")]
        InvalidConnectionParams,
        [Description("Unable to open communication channel")]
        OpenException
    }

    public enum CommChannelState
    {
        Disconnected, Connected
    }

    public class BaseCommChannel
    {
        public CommChannelState ChannelState { get; protected set; } = CommChannelState.Disconnected;
        public Exception LastException { get; protected set; }
    }

    /// <summary>
    /// A serial port. Received bytes come out of one stream that outlives each open and close,
    /// so a protocol can subscribe once, before the first open.
    /// </summary>
    public class SerialCommChannel : BaseCommChannel
    {
        public static SerialCommChannel Default { get; } = new SerialCommChannel();

        private SerialPort _port;
        private readonly Subject<byte> _received = new Subject<byte>();

        public IObservable<byte> ReceivedBytes => _received;

        public async Task<CommChannelResult> OpenAsync(SerialConnectionParams AParams)
        {
            // Closing first means a second open never leaves the earlier port open. The close
            // result is ignored, so a failed close still goes on to the new open.
            await CloseAsync();
            // This is checked after the close, so invalid parameters still leave the channel
            // disconnected.
            if (AParams == null || string.IsNullOrWhiteSpace(AParams.PortName))
                return CommChannelResult.InvalidConnectionParams;
            try
            {
                _port = new SerialPort(AParams.PortName, AParams.BaudRate, AParams.Parity, AParams.DataBits, AParams.StopBits);
                _port.Open();
            }
            catch (Exception ex)
            {
                LastException = ex;
                // Clearing the field keeps Write and BaudRate away from a port that failed to
                // open.
                _port = null;
                return CommChannelResult.OpenException;
            }
            ChannelState = CommChannelState.Connected;
            // The loop gets this local copy rather than the field, so a later reopen that replaces
            // _port does not redirect the old loop.
            var port = _port;
            // Nothing awaits this task; any exception in the loop ends inside ReadLoop's own
            // catch.
            _ = Task.Run(() => ReadLoop(port));
            return CommChannelResult.Success;
        }

        private async Task ReadLoop(SerialPort APort)
        {
            var buffer = new byte[4096];
            try
            {
                while (true)
                {
                    int count = await APort.BaseStream.ReadAsync(buffer, 0, buffer.Length);
                    // A zero count means the stream has ended, so the loop stops instead of
                    // spinning.
                    if (count <= 0) break;
                    // Bytes are pushed one at a time on the read loop's thread, so subscribers run
                    // on that thread and hold up further reads while they work.
                    for (int i = 0; i < count; i++) _received.OnNext(buffer[i]);
                }
            }
            catch (Exception)
            {
                // The port was closed under the read.
            }
        }

        public Task<CommChannelResult> CloseAsync()
        {
            try
            {
                _port?.Close();
            }
            catch (Exception ex)
            {
                LastException = ex;
                // A failed close is reported as OpenException. The finally block still clears the
                // port and the state.
                return Task.FromResult(CommChannelResult.OpenException);
            }
            finally
            {
                _port = null;
                ChannelState = CommChannelState.Disconnected;
            }
            return Task.FromResult(CommChannelResult.Success);
        }

        public void Write(byte[] AData)
        {
            if (_port == null)
                throw new InvalidOperationException("SerialCommChannel.Write: channel not open");
            _port.Write(AData, 0, AData.Length);
        }

        public int BaudRate
        {
            // Reads 0 when no port is open. A value set while closed is dropped, not kept for the
            // next open.
            get { return _port?.BaudRate ?? 0; }
            set { if (_port != null) _port.BaudRate = value; }
        }
    }
}
