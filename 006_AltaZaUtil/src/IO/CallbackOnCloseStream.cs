using System;
using System.IO;

namespace AltaZa.Util.IO
{
    /// <summary>
    /// Forwards everything to the inner stream. The first Close closes the inner stream, then
    /// calls closeCallback with state; exceptions from the callback reach the caller of Close.
    /// </summary>
    public class CallbackOnCloseStream : WrapperStream
    {
        private readonly object _state;
        private readonly Action<object> _closeCallback;
        private bool _closed;

        public CallbackOnCloseStream(Stream innerStream, object state = null, Action<object> closeCallback = null)
            : base(innerStream)
        {
            _state = state;
            _closeCallback = closeCallback;
        }

        protected override void Dispose(bool disposing)
        {
            // Marked first, so that a using block around an explicit Close calls back only once.
            if (disposing && !_closed)
            {
                _closed = true;
                InnerStream.Close();
                if (_closeCallback != null)
                {
                    _closeCallback(_state);
                }
            }
            base.Dispose(disposing);
        }
    }
}
