namespace AltaZa.Asn1
{
    /// <summary>
    /// Class of a tag, valued as the class bits of the identifier octet, so that the class ORed
    /// with a tag number below 31 gives the identifier of the primitive form.
    /// </summary>
    public enum Asn1Class
    {
        Universal = 0x00,
        ContextSpecific = 0x80
    }
}
