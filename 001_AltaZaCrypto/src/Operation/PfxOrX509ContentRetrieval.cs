/*
 * Loads key material through provider-specific engines and packs it into a PfxOrX509Container. The
 * certificate path yields only a public key and certificate, while the PKCS#12 path also unlocks
 * the private key with the given password.
 */
using System.IO;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.Operation
{
    public class PfxOrX509ContentRetrieval
    {
        public static PfxOrX509Container GetX509Content(string provider, Stream x509PubKeyCert)
        {
            X509Crypto x509Crypto = X509Crypto.GetInstance(provider);
            x509Crypto.Load(x509PubKeyCert);
            return new PfxOrX509Container(x509Crypto.PublicKey, null, x509Crypto.X509Certificate);
        }

        public static PfxOrX509Container GetPfxContent(string provider, Stream pkcs12PteKey, string password)
        {
            Pkcs12Crypto pkcs12Crypto = Pkcs12Crypto.GetInstance(provider);
            pkcs12Crypto.Load(pkcs12PteKey, password);
            return new PfxOrX509Container(pkcs12Crypto.PublicKey, pkcs12Crypto.PrivateKey, pkcs12Crypto.X509Certificate);
        }
    }
}
