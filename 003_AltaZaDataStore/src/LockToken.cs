/*
 * Represents a held lock that releases itself when disposed: code in this assembly creates it with
 * an unlock callback, and disposing the token runs that callback.
 */
using System;

namespace AltaZa.DataStore
{
    public class LockToken : IDisposable
    {
        internal LockToken(uint timeoutInSeconds, object state, Action unlockCallback)
        {
            TimeoutInSeconds = timeoutInSeconds;
            State = state;
            UnlockCallback = unlockCallback;
            IsDisposed = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The IsDisposed flag makes repeated Dispose calls run the unlock callback only once,
            // and a call with disposing false never unlocks.
            if (disposing && !IsDisposed)
            {
                IsDisposed = true;
                UnlockCallback();
            }
        }

        public uint TimeoutInSeconds { get; private set; }
        private object State { get; set; }
        private Action UnlockCallback { get; set; }
        private bool IsDisposed { get; set; }
    }
}
