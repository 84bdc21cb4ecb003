/*
 * Base device proxy that broadcasts communication status and progress through the default
 * DevExpress Messenger, reports connection state from a protected comm channel, and disposes a
 * protected protocol object. The connect, disconnect and identification-broadcast methods are
 * empty virtual hooks; the broadcast hook returns false. IsConnected stays false until a subclass
 * assigns _BaseCommChannel.
 */
using System;
using System.Threading.Tasks;
using MC4CommCore;
using Raize.CodeSiteLogging;
using MC4Core;
using DevExpress.Mvvm;

namespace MC4Device_Host
{
    public class BaseDeviceProxy : IDisposable
    {
        /// <summary>
        /// The status message carries AData in the first payload slot and null in the second.
        /// </summary>
        public void DoCommStatus(string AMsg, object AData = null)
        {
            Messenger.Default.Send(
                new BaseDeviceProxyCommEventMessage(
                    BaseDeviceProxyCommEventMessageType.CommStatus, AMsg, AData, null));
        }

        public void DoCommProgress(string AMsg, int ACurrentProgress = 0, int ATotalProgress = 0)
        {
            // Progress is posted only when a positive total is given, so a call with the default
            // total of 0 sends nothing, while (msg, 3, 10) sends current 3 of total 10.
            if (ATotalProgress > 0)
                Messenger.Default.Send(
                    new BaseDeviceProxyCommEventMessage(
                        BaseDeviceProxyCommEventMessageType.CommProgress, AMsg, ACurrentProgress, ATotalProgress));
        }

        protected BaseCommChannel _BaseCommChannel { get; set; }
        protected BaseCommProtocol _BaseCommProtocol { get; set; }
        
        public TargetDevice Target { get; set; } = TargetDevice.UnknownTarget;

        #region Constructors - Dispose

        #region IDisposable Support
        private bool disposedValue = false;

        public BaseDeviceProxy()
        {
            CodeSite.EnterMethod("BaseDeviceProxy ctor");
            CodeSite.ExitMethod("BaseDeviceProxy ctor");
        }

        #endregion

        #endregion

        #region Communications

        public bool IsConnected
        {
            get { return GetIsConnected(); }
        }

        /// <summary>
        /// False when no channel has been assigned; otherwise true only for the Connected state.
        /// </summary>
        protected virtual bool GetIsConnected()
        {
            if (_BaseCommChannel == null)
                return false;
            return (_BaseCommChannel.ChannelState == CommChannelState.Connected);
        }

        public virtual async Task ConnectToDeviceAsync(bool AReadDeviceID = false)
        {
        }

        public virtual async Task DisconnectDeviceAsync()
        {
        }

        /// <summary>
        /// The base implementation never identifies a device and always reports false.
        /// </summary>
        public virtual async Task<bool> GetDeviceIdentificationBroadcastAsync()
        {
            return false;
        }

        #endregion

        // IDisposable

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes Dispose repeatable: a second call finds it set and does nothing.
            if (!disposedValue)
            {
                // Only the protocol object is released, and only on the disposing path; the flag
                // is set on either path.
                if (disposing)
                {
                    if (_BaseCommProtocol != null)
                        _BaseCommProtocol.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        #endregion
    }
}
