namespace AltaZa.Asn1
{
    /// <summary>
    /// Begin (true) or end (false) marker of a SEQUENCE.
    /// </summary>
    public sealed class Asn1Sequence : Asn1Element
    {
        public Asn1Sequence(bool begin)
            : base(0x30, begin)
        {
        }
    }
}
