namespace AltaZa.Asn1
{
    /// <summary>
    /// Decoded primitive of any other tag, e.g. [0] primitive (0x80), INTEGER or a string type,
    /// keeping its identifier and content octets so that it encodes back to the same bytes.
    /// </summary>
    public sealed class Asn1CustomPrimitive : Asn1Element
    {
        internal Asn1CustomPrimitive(int identifier, byte[] content)
            : base(identifier, content)
        {
        }
    }
}
