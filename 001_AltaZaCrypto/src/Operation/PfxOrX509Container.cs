/*
 * Read-only holder for what a certificate or PKCS#12 load yields: public key, private key and
 * certificate. Values are fixed at construction, and the private key is null when built from a
 * plain certificate.
 */
using System.Security.Cryptography.X509Certificates;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.Operation
{
    public sealed class PfxOrX509Container
    {
        private IPubKey _pubKey;
        private IPteKey _pteKey;
        private X509Certificate _X509Cert;

        public PfxOrX509Container(IPubKey pubKey, IPteKey pteKey, X509Certificate x509Cert)
        {
            _pubKey = pubKey;
            _pteKey = pteKey;
            _X509Cert = x509Cert;
        }

        public IPubKey PubKey
        {
            get { return _pubKey; }
        }
        public IPteKey PteKey
        {
            get { return _pteKey; }
        }
        public X509Certificate X509Cert
        {
            get { return _X509Cert; }
        }
    }
}
