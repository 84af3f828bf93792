using System.Collections.Generic;

namespace AltaZa.Asn1
{
    /// <summary>
    /// Builds a flat element list: each factory wraps its children, given as elements, element
    /// arrays or other builders, between a begin and an end marker.
    /// </summary>
    public sealed class Asn1Builder
    {
        private readonly List<Asn1Element> _elements = new List<Asn1Element>();

        /// <summary>
        /// SEQUENCE of the children.
        /// </summary>
        public static Asn1Builder Sequence(params object[] children)
        {
            return Constructed(new Asn1Sequence(true), new Asn1Sequence(false), children);
        }

        /// <summary>
        /// SET of the children, kept in the order given.
        /// </summary>
        public static Asn1Builder Set(params object[] children)
        {
            return Constructed(new Asn1Constructed(0x31, true), new Asn1Constructed(0x31, false), children);
        }

        /// <summary>
        /// Constructed value with the whole identifier octet given, e.g. 160 (0xA0) for [0].
        /// </summary>
        public static Asn1Builder CustomConstructed(int identifierOctet, params object[] children)
        {
            return Constructed(new Asn1Constructed(identifierOctet, true), new Asn1Constructed(identifierOctet, false),
                               children);
        }

        public Asn1Element[] ToArray()
        {
            return _elements.ToArray();
        }

        private static Asn1Builder Constructed(Asn1Element begin, Asn1Element end, object[] children)
        {
            Asn1Builder builder = new Asn1Builder();
            builder._elements.Add(begin);
            foreach (object child in children)
            {
                if (child is Asn1Builder)
                    builder._elements.AddRange(((Asn1Builder)child)._elements);
                else if (child is Asn1Element[])
                    builder._elements.AddRange((Asn1Element[])child);
                else
                    builder._elements.Add((Asn1Element)child);
            }
            builder._elements.Add(end);
            return builder;
        }
    }
}
