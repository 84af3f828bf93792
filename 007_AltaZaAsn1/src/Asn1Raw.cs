namespace AltaZa.Asn1
{
    /// <summary>
    /// Bytes that are already one complete encoding (e.g. a DER certificate), written as they are.
    /// </summary>
    public sealed class Asn1Raw : Asn1Element
    {
        public Asn1Raw(byte[] encoded)
            : base(-1, encoded)
        {
        }
    }
}
