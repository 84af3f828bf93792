/*
 * Pairs one sender certificate's BER encoding with its signature bytes, each as a stream, in the
 * form Pkcs7Reader returns.
 */
using System.Text;

namespace AltaZa.Crypto.Encoding
{
    public sealed class SenderX509CertAndSignature
    {
        #region public properties

        public System.IO.Stream X509Cert { get; set; }

        public System.IO.Stream Signature { get; set; }

        #endregion public properties
    }
}
