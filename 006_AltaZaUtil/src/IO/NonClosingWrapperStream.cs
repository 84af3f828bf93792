using System.IO;

namespace AltaZa.Util.IO
{
    /// <summary>
    /// Forwards everything to the inner stream except Close, which only flushes it: the inner
    /// stream stays open for its owner.
    /// </summary>
    public class NonClosingWrapperStream : WrapperStream
    {
        public NonClosingWrapperStream(Stream innerStream)
            : base(innerStream)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && InnerStream.CanWrite)
            {
                InnerStream.Flush();
            }
            base.Dispose(disposing);
        }
    }
}
