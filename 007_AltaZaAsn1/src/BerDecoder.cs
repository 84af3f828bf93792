using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AltaZa.Asn1
{
    /// <summary>
    /// Decodes BER (definite or indefinite lengths, one-octet tags) into the flat pre-order element
    /// list. An OCTET STRING, and a constructed [0] whose first child is an OCTET STRING, come out as
    /// one element holding the joined content; every other constructed value comes out as a begin
    /// marker, its children and an end marker.
    /// </summary>
    public sealed class BerDecoder
    {
        /// <summary>
        /// Constructed values nested deeper than this are rejected as nonsense.
        /// </summary>
        private const int MaxDepth = 64;

        public Asn1Element[] SynchronousDecode(byte[] encoded)
        {
            return Elements(new MemoryStream(encoded)).ToArray();
        }

        /// <summary>
        /// Reads the input element by element on the calling thread and hands each element to the
        /// listener as soon as it is complete; see IAsn1DecodeListener.
        /// </summary>
        public void Decode(Stream input, IAsn1DecodeListener listener)
        {
            try
            {
                foreach (Asn1Element e in Elements(input))
                {
                    if (!listener.OnElement(e))
                        return;
                }
            }
            catch (Exception e)
            {
                listener.OnException(e);
                return;
            }
            listener.OnNoElement();
        }

        private sealed class Frame
        {
            public int Identifier;
            public int[] Path;
            /// <summary>
            /// Input position where the value ends, or -1 for the indefinite form.
            /// </summary>
            public long End;
            /// <summary>
            /// Collects the content of a value that comes out as one element.
            /// </summary>
            public MemoryStream Joined;
        }

        private static IEnumerable<Asn1Element> Elements(Stream input)
        {
            ByteReader reader = new ByteReader(input);
            Stack<Frame> open = new Stack<Frame>();
            List<int> path = new List<int> { 0 };
            while (true)
            {
                Frame parent = open.Count > 0 ? open.Peek() : null;
                if (parent == null ? reader.PeekByte() < 0 : reader.AtEndOf(parent.End))
                {
                    if (parent == null)
                        yield break;
                    open.Pop();
                    path.RemoveAt(path.Count - 1);
                    path[path.Count - 1]++;
                    if (parent.Joined == null)
                        yield return WithPath(Marker(parent.Identifier, false), parent.Path);
                    else if (open.Count == 0 || open.Peek().Joined == null)
                        yield return WithPath(Joined(parent), parent.Path);
                    continue;
                }

                int[] elementPath = path.ToArray();
                int identifier = reader.ReadByte();
                if ((identifier & 0x1F) == 0x1F)
                    throw new InvalidDataException("Multi-octet BER tags are not supported");
                long length = reader.ReadLength();
                if (reader.Position + Math.Max(length, 0) > (parent != null && parent.End >= 0 ? parent.End : reader.End))
                    throw new InvalidDataException("BER length exceeds the enclosing value or the input");

                if ((identifier & 0x20) == 0)
                {
                    if (length < 0)
                        throw new InvalidDataException("BER primitive with indefinite length");
                    path[path.Count - 1]++;
                    if (parent != null && parent.Joined != null)
                        reader.CopyTo(length, parent.Joined);
                    else
                        yield return WithPath(Primitive(identifier, reader.ReadBytes(length)), elementPath);
                    continue;
                }

                if (open.Count == MaxDepth)
                    throw new InvalidDataException("BER values nested too deeply");
                Frame frame = new Frame { Identifier = identifier, Path = elementPath, End = length < 0 ? -1 : reader.Position + length };
                if (parent != null && parent.Joined != null)
                    frame.Joined = parent.Joined;
                else if (identifier == 0x24 || identifier == 0xA0 && length != 0 && reader.PeekByte() == 0x04)
                    frame.Joined = new MemoryStream();
                open.Push(frame);
                path.Add(0);
                if (frame.Joined == null)
                    yield return WithPath(Marker(identifier, true), elementPath);
            }
        }

        private static Asn1Element WithPath(Asn1Element e, int[] path)
        {
            e._path = path;
            return e;
        }

        private static Asn1Element Marker(int identifier, bool begin)
        {
            return identifier == 0x30 ? (Asn1Element)new Asn1Sequence(begin) : new Asn1Constructed(identifier, begin);
        }

        private static Asn1Element Primitive(int identifier, byte[] content)
        {
            switch (identifier)
            {
                case 0x04:
                    return new Asn1OctetString(content);
                case 0x06:
                    return new Asn1Oid(content);
                default:
                    return new Asn1CustomPrimitive(identifier, content);
            }
        }

        private static Asn1Element Joined(Frame frame)
        {
            if (frame.Identifier == 0x24)
                return new Asn1OctetString(frame.Joined.ToArray());
            frame.Joined.Position = 0;
            return new Asn1StreamedBytes(Asn1Class.ContextSpecific, 0, frame.Joined);
        }

        /// <summary>
        /// Reads the input byte by byte with one byte of look-ahead, counting its own position, and
        /// never allocates more than the input actually holds.
        /// </summary>
        private sealed class ByteReader
        {
            private const int NothingPeeked = -2;

            private readonly Stream _input;

            private int _peeked = NothingPeeked;

            public ByteReader(Stream input)
            {
                _input = input;
                End = input.CanSeek ? input.Length - input.Position : long.MaxValue;
            }

            public long Position { get; private set; }

            /// <summary>
            /// Position of the end of the input, where the stream can tell it.
            /// </summary>
            public long End { get; private set; }

            /// <summary>
            /// The next byte without consuming it, or -1 at the end of the input.
            /// </summary>
            public int PeekByte()
            {
                if (_peeked == NothingPeeked)
                    _peeked = _input.ReadByte();
                return _peeked;
            }

            public int ReadByte()
            {
                int b = PeekByte();
                if (b < 0)
                    throw new EndOfStreamException("BER input ends inside a value");
                _peeked = NothingPeeked;
                Position++;
                return b;
            }

            /// <summary>
            /// The length octets' value, or -1 for the indefinite form.
            /// </summary>
            public long ReadLength()
            {
                int first = ReadByte();
                if (first < 0x80)
                    return first;
                if (first == 0x80)
                    return -1;
                int count = first & 0x7F;
                if (count > 7)
                    throw new InvalidDataException("BER length too large");
                long length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | (long)ReadByte();
                return length;
            }

            /// <summary>
            /// True when a value ending at end (or, for -1, at end-of-contents octets, which are then
            /// consumed) is complete.
            /// </summary>
            public bool AtEndOf(long end)
            {
                if (end >= 0)
                {
                    if (Position > end)
                        throw new InvalidDataException("BER value overruns the enclosing value");
                    return Position == end;
                }
                if (PeekByte() != 0)
                    return false;
                ReadByte();
                if (ReadByte() != 0)
                    throw new InvalidDataException("Malformed BER end-of-contents");
                return true;
            }

            public byte[] ReadBytes(long count)
            {
                MemoryStream output = new MemoryStream();
                CopyTo(count, output);
                return output.ToArray();
            }

            public void CopyTo(long count, Stream output)
            {
                for (; count > 0 && _peeked != NothingPeeked; count--)
                    output.WriteByte((byte)ReadByte());
                byte[] buffer = new byte[Math.Min(count, 8192)];
                while (count > 0)
                {
                    int read = _input.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
                    if (read <= 0)
                        throw new EndOfStreamException("BER input ends inside a value");
                    output.Write(buffer, 0, read);
                    Position += read;
                    count -= read;
                }
            }
        }
    }
}
