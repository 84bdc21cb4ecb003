using System;

namespace MC4CommCore
{
    public enum AbortFlagStates
    {
        None, Triggered
    }

    public enum ConnectionPortType
    {
        SerialCOM
    }

    /// <summary>
    /// Base of a protocol that runs over a channel. Disposing it releases what it subscribed to.
    /// </summary>
    public abstract class BaseCommProtocol : IDisposable
    {
        public AbortFlagStates AbortFlag { get; protected set; } = AbortFlagStates.None;

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
