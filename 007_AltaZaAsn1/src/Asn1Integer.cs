using System;

namespace AltaZa.Asn1
{
    /// <summary>
    /// INTEGER, encoded in the fewest two's complement octets.
    /// </summary>
    public sealed class Asn1Integer : Asn1Element
    {
        public Asn1Integer(int value)
            : base(0x02, ToContent(value))
        {
        }

        private static byte[] ToContent(int value)
        {
            // ToByteArray gives the minimal little-endian form; DER wants big-endian.
            byte[] content = new System.Numerics.BigInteger(value).ToByteArray();
            Array.Reverse(content);
            return content;
        }
    }
}
