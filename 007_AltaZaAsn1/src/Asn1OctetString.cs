namespace AltaZa.Asn1
{
    /// <summary>
    /// Decoded OCTET STRING, primitive or constructed, with Value the whole content as byte[].
    /// </summary>
    public sealed class Asn1OctetString : Asn1Element
    {
        internal Asn1OctetString(byte[] content)
            : base(0x04, content)
        {
        }
    }
}
