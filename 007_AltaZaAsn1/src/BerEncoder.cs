using System.Collections.Generic;
using System.IO;

namespace AltaZa.Asn1
{
    /// <summary>
    /// Encodes a flat element list as DER: definite lengths in the fewest octets, primitives with
    /// their identifier and content octets as they are. The same elements always give the same
    /// bytes, and a decoded DER value encodes back to its original bytes.
    /// </summary>
    public sealed class BerEncoder
    {
        public void Encode(Stream output, Asn1Element[] elements)
        {
            // First pass: the content of each primitive, and the content length of each
            // constructed value, kept at the index of its begin marker.
            byte[][] contents = new byte[elements.Length][];
            long[] lengths = new long[elements.Length];
            Stack<int> open = new Stack<int>();
            for (int i = 0; i < elements.Length; i++)
            {
                Asn1Element e = elements[i];
                long size;
                if (e._begin == true)
                {
                    open.Push(i);
                    continue;
                }
                if (e._begin == false)
                {
                    int begin = open.Pop();
                    size = HeaderLength(lengths[begin]) + lengths[begin];
                }
                else
                {
                    contents[i] = e.Content;
                    size = e._identifier < 0 ? contents[i].Length : HeaderLength(contents[i].Length) + contents[i].Length;
                }
                if (open.Count > 0)
                    lengths[open.Peek()] += size;
            }

            // Second pass: write them out in order.
            for (int i = 0; i < elements.Length; i++)
            {
                Asn1Element e = elements[i];
                if (e._begin == true)
                    WriteHeader(output, e._identifier, lengths[i]);
                else if (e._begin == null)
                {
                    if (e._identifier >= 0)
                        WriteHeader(output, e._identifier, contents[i].Length);
                    output.Write(contents[i], 0, contents[i].Length);
                }
            }
        }

        public byte[] Encode(Asn1Element[] elements)
        {
            MemoryStream output = new MemoryStream();
            Encode(output, elements);
            return output.ToArray();
        }

        private static int LengthOctetCount(long length)
        {
            int count = 0;
            for (; length > 0; length >>= 8)
                count++;
            return count;
        }

        private static long HeaderLength(long length)
        {
            return 2 + (length < 0x80 ? 0 : LengthOctetCount(length));
        }

        private static void WriteHeader(Stream output, int identifier, long length)
        {
            output.WriteByte((byte)identifier);
            if (length < 0x80)
            {
                output.WriteByte((byte)length);
                return;
            }
            int count = LengthOctetCount(length);
            output.WriteByte((byte)(0x80 | count));
            for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
                output.WriteByte((byte)(length >> shift));
        }
    }
}
