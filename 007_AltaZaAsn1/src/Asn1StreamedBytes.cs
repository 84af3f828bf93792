using System.IO;

namespace AltaZa.Asn1
{
    /// <summary>
    /// Primitive value whose content is written to, or read from, Stream. The stream is a memory
    /// buffer that keeps its content after Close, so a writer may fill and close it before the
    /// element is encoded. Decoded, it holds the joined fragments of a constructed [0], positioned
    /// at the start.
    /// </summary>
    public sealed class Asn1StreamedBytes : Asn1Element
    {
        private readonly MemoryStream _buffer;

        public Asn1StreamedBytes(Asn1Class asn1Class, int tagNumber)
            : this(asn1Class, tagNumber, new MemoryStream())
        {
        }

        /// <summary>
        /// The capacity does not change the encoding: the buffer grows as needed and the content
        /// is always written in one primitive value.
        /// </summary>
        public Asn1StreamedBytes(Asn1Class asn1Class, int tagNumber, int capacity)
            : this(asn1Class, tagNumber)
        {
        }

        internal Asn1StreamedBytes(Asn1Class asn1Class, int tagNumber, MemoryStream buffer)
            : base((int)asn1Class | tagNumber, (byte[])null)
        {
            _buffer = buffer;
        }

        public Stream Stream
        {
            get { return _buffer; }
        }

        internal override byte[] Content
        {
            // ToArray also works on a closed MemoryStream.
            get { return _buffer.ToArray(); }
        }
    }
}
