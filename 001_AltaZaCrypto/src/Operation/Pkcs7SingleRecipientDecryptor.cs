/*
 * Decrypts a PKCS7 message for one recipient and checks every sender's signature.
 * DecryptSuccessful decrypts the content key with the recipient's private key and initialises the
 * symmetric cipher with that key and the IV. It streams the decrypted data into Plaintext through
 * a digest, then verifies each signature against the resulting hash. The cipher must be
 * initialised before both the data and the signatures are decrypted. Every input stream is read to
 * its end and closed here, while Plaintext stays open for the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using AltaZa.Crypto.Engine;
using AltaZa.Util.IO;

namespace AltaZa.Crypto.Operation
{
    internal class Pkcs7SingleRecipientDecryptor : IDecryptor
    {
        #region Constructor
        internal Pkcs7SingleRecipientDecryptor() { }
        #endregion Constructor

        #region Input Validation
        private void validateNotNull()
        {
            // At least one sender is required; an empty list throws just as a null input does.
            if (RecipientPteKey == null || SenderPubKeyAndSignatureList == null || SenderPubKeyAndSignatureList.Length == 0 || InitializationVector == null || EncryptedKey == null || EncryptedData == null || Plaintext == null || Symmetric == null || Asymmetric == null)
            {
                throw new System.ArgumentNullException();
            }
        }
        #endregion Input Validation

        public bool DecryptSuccessful()
        {
            validateNotNull();

            ISecretKey key = DecryptKey();
            InitSymCipher(key);

            byte[] digestedRawData = DecryptDataAndGenerateHash(key);

            // Plaintext has already been fully written when this check runs, so a false result
            // does not undo the output.
            if (!VerifySignature(digestedRawData))
            {
                return false;
            }

            Zeroize(digestedRawData);

            return true;
        }

        private ISecretKey DecryptKey()
        {
            Asymmetric.Init(OperationMode.Decrypt, RecipientPteKey);
            byte[] decryptedSecretKey;
            // The whole encrypted key is read into memory, and its stream is closed, before
            // asymmetric decryption.
            decryptedSecretKey = Asymmetric.Decrypt(ReadTillEndOfStream(EncryptedKey));
            return SymmetricKeyFactory.RecoverSecretKey(decryptedSecretKey);
        }

        private static byte[] ReadTillEndOfStream(Stream s)
        {
            byte[] read = s.ToByteArray();
            s.Close();
            return read; 
        }

        private void InitSymCipher(ISecretKey key)
        {
            Iv iv = new Iv(ReadTillEndOfStream(InitializationVector));
            Symmetric.Init(OperationMode.Decrypt, key, iv);
        }

        private byte[] DecryptDataAndGenerateHash(ISecretKey key)
        {
            Stream decryptStream = Symmetric.GetDecryptStream(EncryptedData);
            // The wrapper keeps Plaintext open when the digest stream is closed, so the caller
            // still owns it.
            DigestCryptoStream digestStream = Digest.GetDigestStream(new NonClosingWrapperStream(Plaintext));

            #region Decrypt and Generate Hash

            StreamExtension.CopyTo(decryptStream, digestStream);
            EncryptedData.Close();
            decryptStream.Close();

            // The hash covers exactly the bytes written to Plaintext.
            return digestStream.CloseAndGetHashValue();

            #endregion Decrypt and Generate Hash
        }

        private void process(byte[] decrypted)
        {
            #region Process
            Plaintext.Write(decrypted, 0, decrypted.Length);
            Digest.Update(decrypted);
            #endregion Process
        }

        /// <summary>
        /// Verifies each sender's signature against the generated hash value
        /// </summary>
        private bool VerifySignature(byte[] generatedHashValue)
        {
            foreach (SenderPubKeyAndSignature certAndSig in SenderPubKeyAndSignatureList)
            {
                Signer.InitVerify(certAndSig.PubKey);

                // Each signature stream is first decrypted with the already-initialised symmetric
                // cipher, then checked against the precomputed hash with that sender's public key;
                // the first failure ends the loop.
                if (!Signer.VerifyHash(generatedHashValue, Symmetric.DecryptComplete(ReadTillEndOfStream(certAndSig.Signature))))
                {
                    return false;
                }
            }
            return true;
        }
        #region Properties
        public Stream Plaintext { get; set; }

        public IPteKey RecipientPteKey { get; set; }
        public SenderPubKeyAndSignature[] SenderPubKeyAndSignatureList { get; set; }
        
        public Stream InitializationVector { get; set; }
        public Stream EncryptedKey { get; set; }

        public Stream EncryptedData { get; set; }

        public SymmetricKeyFactoryCrypto SymmetricKeyFactory { get; set; }
        public SymmetricCrypto Symmetric { get; set; }
        public AsymmetricCrypto Asymmetric { get; set; }
        public DigestCrypto Digest { get; set; }
        public SignatureCrypto Signer { get; set; }
        #endregion Properties

        private static void Zeroize(byte[] toClear)
        {
            Array.Clear(toClear, 0, toClear.Length);    //Zerorize the memory
        }
    }
}
