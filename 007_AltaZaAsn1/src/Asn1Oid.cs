using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AltaZa.Asn1
{
    /// <summary>
    /// OBJECT IDENTIFIER; ToString gives the dotted form, e.g. "1.2.840.113549.3.7".
    /// </summary>
    public sealed class Asn1Oid : Asn1Element
    {
        private readonly string _dotted;

        public Asn1Oid(Oid oid)
            : base(0x06, ToContent(oid.Value))
        {
            _dotted = oid.Value;
        }

        internal Asn1Oid(byte[] content)
            : base(0x06, content)
        {
            _dotted = ToDotted(content);
        }

        public override string ToString()
        {
            return _dotted;
        }

        /// <summary>
        /// The first two arcs share one sub-identifier (40 * first + second); each sub-identifier
        /// is written in base 128, high groups first, with the top bit set on all but the last.
        /// </summary>
        private static byte[] ToContent(string dotted)
        {
            long[] arcs = dotted.Split('.').Select(long.Parse).ToArray();
            List<byte> content = new List<byte>();
            for (int i = 1; i < arcs.Length; i++)
            {
                long arc = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i];
                int start = content.Count;
                content.Add((byte)(arc & 0x7F));
                while ((arc >>= 7) != 0)
                    content.Insert(start, (byte)(0x80 | (arc & 0x7F)));
            }
            return content.ToArray();
        }

        private static string ToDotted(byte[] content)
        {
            StringBuilder dotted = new StringBuilder();
            long arc = 0;
            foreach (byte b in content)
            {
                arc = (arc << 7) | (long)(b & 0x7F);
                if ((b & 0x80) != 0)
                    continue;
                if (dotted.Length == 0)
                    dotted.Append(arc < 80 ? arc / 40 : 2).Append('.').Append(arc < 80 ? arc % 40 : arc - 80);
                else
                    dotted.Append('.').Append(arc);
                arc = 0;
            }
            return dotted.ToString();
        }
    }
}
