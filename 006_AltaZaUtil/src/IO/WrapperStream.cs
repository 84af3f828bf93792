using System.IO;

namespace AltaZa.Util.IO
{
    /// <summary>
    /// Forwards every Stream member to the inner stream; subclasses decide what Close does.
    /// </summary>
    public abstract class WrapperStream : Stream
    {
        protected WrapperStream(Stream innerStream)
        {
            InnerStream = innerStream;
        }

        protected Stream InnerStream { get; private set; }

        public override bool CanRead { get { return InnerStream.CanRead; } }

        public override bool CanSeek { get { return InnerStream.CanSeek; } }

        public override bool CanWrite { get { return InnerStream.CanWrite; } }

        public override long Length { get { return InnerStream.Length; } }

        public override long Position
        {
            get { return InnerStream.Position; }
            set { InnerStream.Position = value; }
        }

        public override void Flush()
        {
            InnerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return InnerStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return InnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            InnerStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            InnerStream.Write(buffer, offset, count);
        }
    }
}
