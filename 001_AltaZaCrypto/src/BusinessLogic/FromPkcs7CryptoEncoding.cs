/*
 * Decrypts PKCS7 enveloped data for one recipient and lists the signer certificates. Decrypt
 * parses the message with Pkcs7Reader and picks the symmetric algorithm from the
 * content-encryption OID. It then builds a CryptoContainer of engines and passes the parsed parts
 * to Pkcs7SingleRecipientDecryptor, which writes the plaintext and checks every sender signature.
 * Recipient must hold both a certificate and a private key before Decrypt is called.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Crypto.Encoding;
using AltaZa.Crypto.Operation;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.BusinessLogic
{
    public class FromPkcs7CryptoEncoding : FromCryptoEncoding
    {
        #region Constructor
        /// <summary>
        /// The provider defaults to BouncyCastle and the participant starts empty, so Recipient
        /// must be replaced before Decrypt or ValidateCryptoParticipant throws.
        /// </summary>
        internal FromPkcs7CryptoEncoding()
        {
            CryptoProviderName = Provider.BouncyCastle.ToString();
            Recipient = new CryptoParticipant();
        }
        #endregion Constructor

        public override bool Decrypt(Stream ciphertext, Stream plaintext)
        {
            ValidateCryptoParticipant();

            // The callback turns each raw certificate stream in the message into an X509
            // certificate through the selected provider; the recipient certificate is set before
            // Load so that parsing can use it.
            Pkcs7Reader reader = new Pkcs7Reader(rawCertInStream => PfxOrX509ContentRetrieval.GetX509Content(CryptoProviderName, rawCertInStream).X509Cert);
            reader.SpecifiedRecipientX509Cert = Recipient.X509Certificate;
            reader.Load(ciphertext);

            // Only the triple-DES CBC OID selects DESede; every other OID falls through to AES,
            // AES-CBC or not.
            SymmetricAlgorithmId encrAlgoId = reader.EncryptionAlgorithmOid.Equals(Pkcs7OidString.DesEde3Cbc) ? SymmetricAlgorithmId.DESede : SymmetricAlgorithmId.AES;
            // CBC mode, PKCS7 padding, RSA with PKCS1 padding, SHA1 and SHA1withRSA are fixed
            // here; the message only affects the symmetric algorithm chosen above.
            CryptoContainer contCrypto = new CryptoContainer(CryptoProviderName, encrAlgoId, new SymmetricEngineSpec(encrAlgoId, SymmetricCipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7), new AsymmetricEngineSpec(AsymmetricAlgorithmId.RSA, AsymmetricPaddingMode.PKCS1_PADDING), DigestId.SHA1, SignatureId.SHA1withRSA);
            // Each sender certificate is reduced to its public key and paired with its signature
            // stream; the decryptor reads and closes the reader's streams.
            IDecryptor retriever = new Pkcs7SingleRecipientDecryptor
            {
                SenderPubKeyAndSignatureList = reader.RetrievedSenderX509CertAndCorrespondingSignature.Select(c => new SenderPubKeyAndSignature { PubKey = PfxOrX509ContentRetrieval.GetX509Content(CryptoProviderName, c.X509Cert).PubKey, Signature = c.Signature }).ToArray(),
                RecipientPteKey = Recipient.PrivateKey,
                InitializationVector = reader.Iv,
                EncryptedKey = reader.PubKeyEncryptedRandomKey,
                EncryptedData = reader.RandomKeyEncryptedPlaintext,
                Plaintext = plaintext,  //Stream to write to

                SymmetricKeyFactory = contCrypto.SymmetricKeyFactoryCrypto,
                Symmetric = contCrypto.SymmetricCrypto,
                Asymmetric = contCrypto.AsymmetricCrypto,
                Digest = contCrypto.DigestCrypto,
                Signer = contCrypto.SignatureCrypto,
            };
            // A false result means a signature failed, but the plaintext stream has already
            // received the decrypted data by then.
            return retriever.DecryptSuccessful();
        }
            
        /// <summary>
        /// Needs no Recipient or private key, because it only extracts the senders' certificates.
        /// </summary>
        public override IEnumerable<X509Certificate> GetSignerCert(Stream ciphertext)
        {
            Pkcs7Reader reader = new Pkcs7Reader(rawCertInStream => PfxOrX509ContentRetrieval.GetX509Content(CryptoProviderName, rawCertInStream).X509Cert);
            return reader.RetrieveAllSenderX509Cert(ciphertext);
        }
            
        #region Input Validation
        private void ValidateCryptoParticipant()
        {
            if (Recipient.X509Certificate == null || Recipient.PrivateKey == null)
            {
                throw new System.ArgumentNullException("Recipient's X509 certificate & private key is required");
            }
        }
        #endregion Input Validation

        #region Properties
        public override CryptoEncoding CryptoEncoding
        {
            get { return CryptoEncoding.Pkcs7; }
        }

        public override string CryptoProviderName
        {
            get;
            set;
        }

        public override CryptoParticipant Recipient
        {
            get;
            set;
        }
        #endregion Properties
    }
}
