namespace AltaZa.Asn1
{
    /// <summary>
    /// NULL, encoded as 05 00.
    /// </summary>
    public sealed class Asn1Null : Asn1Element
    {
        public Asn1Null()
            : base(0x05, new byte[0])
        {
        }
    }
}
