/*
 * Encrypts and signs plaintext for one recipient, writing each output part to its own stream.
 * Encrypt runs a fixed sequence: a new secret key, the key wrapped with the recipient's public
 * key, and a fresh IV. Then the plaintext is streamed through a digest into the symmetric cipher,
 * the digest is signed with the sender's private key, and the signature is encrypted with the same
 * key and IV. The caller sets all properties first, and every writer is closed after its part, so
 * an instance serves one run.
 */
using System;
using System.IO;
using AltaZa.Crypto.Engine;
using AltaZa.Util.IO;

namespace AltaZa.Crypto.Operation
{
    internal class Pkcs7SingleRecipientEncryptor : IEncryptor
    {
        internal Pkcs7SingleRecipientEncryptor()
        {   
        }

        private void ValidateNotNull()
        {
            if (SenderPteKey == null || RecipientPubKey == null || Plaintext == null || IvWriter == null || CiphertextWriter == null || KeyWriter == null || SigWriter == null || Symmetric == null || Asymmetric == null)
            {
                throw new ArgumentNullException();
            }
        }

        public void Encrypt()
        {
            ValidateNotNull();

            ISecretKey key = GenerateSecretKey();
        
            EncryptKey(key);

            Iv iv = GenerateIv();
            
            InitSymmetricEncryptor(key, iv);

            byte[] digest = DigestAndEncryptData();

            byte[] signature = SignHashValue(digest);

            EncryptSignature(signature);
        }

        private ISecretKey GenerateSecretKey()
        {
            return SecretKeyFactory.GenerateSecretKey();
        }

        private Iv GenerateIv()
        {
            Iv iv = Symmetric.GenerateIv();
            IvWriter.Write(iv.IV, 0, iv.IV.Length);
            IvWriter.Close();

            return iv;
        }

        private void InitSymmetricEncryptor(ISecretKey key, Iv iv)
        {
            Symmetric.Init(OperationMode.Encrypt, key, iv);
        }

        /// <summary>
        /// The raw secret key is wrapped with the recipient's public key, so only the matching
        /// private key can recover it.
        /// </summary>
        private void EncryptKey(ISecretKey key)
        {
            Asymmetric.Init(OperationMode.Encrypt, RecipientPubKey);
            byte[] encryptedKey = Asymmetric.Encrypt(key.RawKey);
            KeyWriter.Write(encryptedKey, 0, encryptedKey.Length);
            KeyWriter.Close();
        }

        /// <summary>
        /// Data flows from Plaintext to the digest stream, then the encryption stream, then
        /// CiphertextWriter, so the hash covers the plaintext. The digest is read after all input
        /// has passed, and the encryption stream is closed before CiphertextWriter so it can finish
        /// its output first.
        /// </summary>
        private byte[] DigestAndEncryptData()
        {
            Stream encryptStream = Symmetric.GetEncryptStream(CiphertextWriter);
            DigestCryptoStream digestStream = Digest.GetDigestStream(encryptStream);
            StreamExtension.CopyTo(Plaintext, digestStream);
            byte[] digest = digestStream.CloseAndGetHashValue();
            encryptStream.Close();
            CiphertextWriter.Close();
            return digest;
        }

        private byte[] SignHashValue(byte[] digest)
        {
            Signer.InitSign(SenderPteKey);
            return Signer.SignHash(digest);
        }

        /// <summary>
        /// Uses Symmetric while it is still initialised for encryption with the content key and IV
        /// from InitSymmetricEncryptor.
        /// </summary>
        private void EncryptSignature(byte[] signature)
        {
            byte[] encryptSignature = Symmetric.EncryptComplete(signature);
            SigWriter.Write(encryptSignature, 0, encryptSignature.Length);
            SigWriter.Close();
        }

        public Stream IvWriter { get; set; }
        public Stream CiphertextWriter { get; set; }
        public Stream KeyWriter { get; set; }
        public Stream SigWriter { get; set; }
        public IPteKey SenderPteKey { get; set; }
        public IPubKey RecipientPubKey { get; set; }
        public Stream Plaintext { get; set; }
        public SymmetricCrypto Symmetric { get; set; }
        public AsymmetricCrypto Asymmetric { get; set; }
        public DigestCrypto Digest { get; set; }
        public SignatureCrypto Signer { get; set; }
        public SymmetricKeyFactoryCrypto SecretKeyFactory { get; set; }
    }
}
