/*
 * Represents one party in an encryption exchange as a certificate plus optional public and private
 * keys, and the constructor used decides which of these are set. The certificate-object
 * constructor sets only the certificate. The certificate-stream constructor adds the public key.
 * The PKCS12 constructor also adds the private key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.BusinessLogic
{
    public class CryptoParticipant
    {
        #region Constructor
        internal CryptoParticipant()
        {
            // It will only be created only by the FromCryptoEncoding & ToCryptoEncoding classes
        }

        /// <summary>
        /// Leaves PublicKey and PrivateKey null, so this participant cannot serve as the recipient
        /// in FromPkcs7CryptoEncoding.Decrypt, which requires a private key.
        /// </summary>
        public CryptoParticipant(X509Certificate x509Cert)
        {
            ValidateNotNull(x509Cert);

            X509Certificate = x509Cert;
        }

        public CryptoParticipant(Stream x509Cert, string provider)
        {
            ValidateNotNull(x509Cert);

            X509Crypto x509Crypto = X509Crypto.GetInstance(provider);
            x509Crypto.Load(x509Cert);

            X509Certificate = x509Crypto.X509Certificate;
            PublicKey = x509Crypto.PublicKey;
        }

        /// <summary>
        /// This is the only constructor that sets PrivateKey; the password goes straight to the
        /// provider's PKCS12 loader.
        /// </summary>
        public CryptoParticipant(Stream pfx, string pfxPassword, string provider)
        {
            ValidateNotNull(pfx);

            Pkcs12Crypto pkcs12Crypto = Pkcs12Crypto.GetInstance(provider);
            pkcs12Crypto.Load(pfx, pfxPassword);

            X509Certificate = pkcs12Crypto.X509Certificate;
            PublicKey = pkcs12Crypto.PublicKey;
            PrivateKey = pkcs12Crypto.PrivateKey;
        }
        #endregion Constructor

        /// <summary>
        /// Throws ArgumentNullException, with no parameter name, at the first null argument.
        /// </summary>
        private static void ValidateNotNull(params object[] objs)
        {
            foreach (object obj in objs)
            {
                if (obj == null)
                {
                    throw new System.ArgumentNullException();
                }
            }
        }

        #region Properties

        public X509Certificate X509Certificate
        {
            get;
            private set;
        }

        public IPubKey PublicKey
        {
            get;
            private set;
        }

        public IPteKey PrivateKey
        {
            get;
            private set;
        }
        #endregion Properties
    }
}
