namespace AltaZa.Asn1
{
    /// <summary>
    /// Begin or end marker of any other constructed value (SET, [n] ...), named by its identifier
    /// octet.
    /// </summary>
    internal sealed class Asn1Constructed : Asn1Element
    {
        internal Asn1Constructed(int identifier, bool begin)
            : base(identifier, begin)
        {
        }
    }
}
