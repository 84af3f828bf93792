/*
 * A write-only stream that turns the bytes written to it into PLF records on an underlying Plf
 * writer. The first Write emits every known content as a complete record, and so does Close if
 * nothing was ever written. Each Write then emits its bytes as a partial record of the unknown
 * content type at a running offset. Close ends the sequence with an empty record flagged as last.
 * The Plf writer itself is never closed here.
 */
using System;
using System.IO;
using AltaZa.Crypto.Encoding;

namespace AltaZa.Crypto.BusinessLogic
{
    internal class PlfCryptoToEncoderStream : Stream
    {
        Plf _writer;
        MetadataAndData[] _knownContents;
        PlfParam _unknownContentType;
        bool _initialised;
        bool _alreadyClosed;
        /// <summary>
        /// Total bytes of unknown content emitted so far, used as the offset of the next partial
        /// record.
        /// </summary>
        int _offset;    //how many byte(s)
        
        public PlfCryptoToEncoderStream(Plf writer, MetadataAndData[] knownContents, PlfParam unknownContentType)
        {
            _writer = writer;
            _knownContents = knownContents;
            _unknownContentType = unknownContentType;
            _initialised = false;
            _alreadyClosed = false;
            _offset = 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteKnownContent();
            WriteUnknownContent(buffer, offset, count, false);
        }

        private void WriteKnownContent()
        {
            if (_initialised) {
                return;
            }

            foreach (MetadataAndData knownContent in _knownContents)
            {
                _writer.Write(PlfData.GetWriteCompleteContentData(knownContent.type, knownContent.data));
            }

            _initialised = true;
        }

        private void WriteUnknownContent(byte[] buffer, int offset, int count, bool isLastBlock)
        {
            byte[] truncated = TruncateBufferIfNecessary(buffer, offset, count);
            // The offset is read before it is advanced: writes of 10 and then 5 bytes produce
            // records at offsets 0 and 10, and Close adds the empty last record at offset 15.
            _writer.Write(PlfData.GetWritePartialContentData(_unknownContentType, truncated, _offset, isLastBlock));
            _offset += truncated.Length;
        }

        private static byte[] TruncateBufferIfNecessary(byte[] buffer, int offset, int count)
        {
            // The caller's array is reused only when the chunk is the whole array; otherwise the
            // slice is copied, because the record builder takes a plain array.
            if (offset == 0 && buffer.Length == count)
            {
                return buffer;
            }
            byte[] truncated = new byte[count];
            Array.Copy(buffer, offset, truncated, 0, count);
            return truncated;
        }

        /// <summary>
        /// The flag keeps a second Close from adding a duplicate last record.
        /// </summary>
        public override void Close()
        {
            if (!_alreadyClosed)
            {
                WriteKnownContent();
                WriteUnknownContent(new byte[]{}, 0, 0, true);
                _alreadyClosed = true;
            }
        }

        #region Not Implemented
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Read not supported");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("SetLength not supported");
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException("Seeking not supported");
        }

        /// <summary>
        /// Nothing to flush, because each Write goes straight to the Plf writer.
        /// </summary>
        public override void Flush()
        {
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
        #endregion Not Implemented

        #region Properties
        public override long Length
        {
            get { throw new NotSupportedException("Length property not supported"); }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return false; }
        }
        #endregion Properties
    }
}
