/*
 * Object identifiers for the content-encryption algorithms recognised in PKCS7 messages.
 */
namespace AltaZa.Crypto.BusinessLogic
{
    internal static class Pkcs7OidString
    {
        public static readonly string DesEde3Cbc = "1.2.840.113549.3.7";
        public static readonly string AesCbc = "2.16.840.1.101.3.4.1.42";
    }
}
