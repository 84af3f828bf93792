/*
 * Exposes one content section of a PLF file as a forward-only, read-only stream, so crypto code
 * can consume it like any other input. The constructor reads the section's length header once.
 * Each Read then requests the next slice of content from the shared Plf reader at the tracked
 * offset, stopping at that length. Seeking, Position, Length and writing all throw.
 */
using System;
using System.IO;
using AltaZa.Crypto.Encoding;

namespace AltaZa.Crypto.BusinessLogic
{
    internal class PlfEncoderToCryptoStream : Stream
    {
        private Plf _reader;
        private int _totalLength;
        private PlfParam _contentType;

        /// <summary>
        /// Counts the bytes already returned. Together with _totalLength it is the only state, so
        /// reading a section again needs a new instance.
        /// </summary>
        private int _offset;

        public PlfEncoderToCryptoStream(Plf reader, PlfParam headerType, PlfParam contentType)
        {
            this._reader = reader;
            _totalLength = _reader.Read(PlfData.GetReadCompleteData(headerType)).HeaderValue;
            _contentType = contentType;
            
            _offset = 0;
        }

        /// <summary>
        /// Returns 0 once the section is exhausted, which signals end of stream to copy loops. The
        /// offset advances by the bytes actually returned, not by the count asked for.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int countToRead = ComputeReadCount(count);
            if (countToRead == 0)
            {
                return 0;
            }

            byte[] src = _reader.Read(PlfData.GetReadPartialData(_contentType, _offset, countToRead)).ContentValue;
            Array.Copy(src, 0, buffer, offset, src.Length);
            _offset += src.Length;
            return src.Length;
        }
        
        /// <summary>
        /// Clamps the request to what is left. Example: with length 100 and offset 90, a request
        /// for 64 gives 10; at offset 100 it gives 0.
        /// </summary>
        private int ComputeReadCount(int maxCount)
        {
            int countToRead = maxCount;
            if (maxCount + _offset > _totalLength)
            {
                countToRead = _totalLength - _offset;
            }
            return countToRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Write not supported");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("SetLength not supported");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Seeking not supported");
        }

        public override void Flush()
        {
            //nop
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("Position property not supported");
            }
            set
            {
                throw new NotSupportedException("Position property not supported");
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException("Length property not supported");
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }
    }
}
