/*
 * Holds a fixed set of object identifiers, each wrapped in an Asn1Oid once when the class is first
 * used and then shared as read-only static fields, so callers compare against the same instances
 * instead of building new ones.
 */
using AltaZa.Asn1;
using System.Security.Cryptography;

namespace AltaZa.Crypto.Encoding
{
    internal static class Pkcs7Oid
    {
        public static readonly Asn1Oid SignedAndEnvelopedData = new Asn1Oid(new Oid("1.2.840.113549.1.7.4")); // PKCS#7
        public static readonly Asn1Oid RsaEncryption = new Asn1Oid(new Oid("1.2.840.113549.1.1.1")); // PKCS#1
        public static readonly Asn1Oid Sha1 = new Asn1Oid(new Oid("1.3.14.3.2.26"));
        public static readonly Asn1Oid Sha1WithRsaEncryption = new Asn1Oid(new Oid("1.2.840.113549.1.1.5")); // PKCS#1
        public static readonly Asn1Oid DesEde3Cbc = new Asn1Oid(new Oid("1.2.840.113549.3.7")); // PKCS#7
        public static readonly Asn1Oid Data = new Asn1Oid(new Oid("1.2.840.113549.1.7.1"));
    }
}
