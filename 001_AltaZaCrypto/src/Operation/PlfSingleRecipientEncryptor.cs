/*
 * Encrypts plaintext for one recipient in the PLF layout, optionally signing it, with each part
 * written to a caller-supplied stream. Encrypt generates a secret key and IV, writes out the IV,
 * and streams the plaintext through a digest into the cipher. It then encrypts the digest with the
 * same symmetric key and wraps the key with the recipient's public key. When IncludeSignature is
 * set, it also signs the digest with the sender's private key. These parts match what
 * PlfSingleRecipientDecryptor reads back as Iv, EncryptedData, EncryptedHash, EncryptedKey and
 * Signature.
 */
using System;
using System.IO;
using AltaZa.Crypto.Engine;
using AltaZa.Util.IO;

namespace AltaZa.Crypto.Operation
{
    internal class PlfSingleRecipientEncryptor : IEncryptor
    {
        internal PlfSingleRecipientEncryptor()
        {
        }

        /// <summary>
        /// SenderPteKey and SigWriter are required only when IncludeSignature is true, so an
        /// unsigned run may leave them null.
        /// </summary>
        private void ValidateNotNull()
        {
            if (RecipientPubKey == null || Plaintext == null || IvWriter == null || DataWriter == null || HashWriter == null || KeyWriter == null || Symmetric == null || Asymmetric == null)
            {
                throw new ArgumentNullException();
            }
            if (IncludeSignature)
            {
                if (SenderPteKey == null || SigWriter == null)
                {
                    throw new ArgumentNullException();
                }
            }
        }

        public void Encrypt()
        {
            ValidateNotNull();
            // Key and IV are set up first because data and hash encryption both use the
            // initialised Symmetric engine. Each writer is closed after its part, so an instance
            // serves one run.
            ISecretKey key = InitSymmetricEncryptor();
            byte[] digest = DigestAndEncryptData();
            this.EncryptHash(digest);
            this.EncryptKey(key);
            Sign(digest);
        }

        private ISecretKey InitSymmetricEncryptor()
        {
            ISecretKey key = SymmetricKeyFactory.GenerateSecretKey();
            Iv iv = Symmetric.GenerateIv();
            IvWriter.Write(iv.IV, 0, iv.IV.Length);
            IvWriter.Close();
            Symmetric.Init(OperationMode.Encrypt, key, iv);
            return key;
        }

        private byte[] DigestAndEncryptData()
        {
            Stream encryptStream = Symmetric.GetEncryptStream(DataWriter);
            DigestCryptoStream digestStream = Digest.GetDigestStream(encryptStream);
            StreamExtension.CopyTo(Plaintext, digestStream);
            byte[] digest = digestStream.CloseAndGetHashValue();
            encryptStream.Close();
            DataWriter.Close();
            return digest;
        }

        /// <summary>
        /// Encrypts the digest as one block with the same key and IV after the data stream is done.
        /// The returned bytes are the same ones written to HashWriter.
        /// </summary>
        private byte[] EncryptHash(byte[] digest)
        {
            byte[] encryptedHash = Symmetric.EncryptComplete(digest);
            HashWriter.Write(encryptedHash, 0, encryptedHash.Length);
            HashWriter.Close();
            return encryptedHash;
        }

        private void EncryptKey(ISecretKey key)
        {
            Asymmetric.Init(OperationMode.Encrypt, RecipientPubKey);
            byte[] encryptedKey = Asymmetric.Encrypt(key.RawKey);
            KeyWriter.Write(encryptedKey, 0, encryptedKey.Length);
            KeyWriter.Close();
        }

        private void Sign(byte[] digest)
        {
            if (!IncludeSignature)
            {
                return;
            }

            Signer.InitSign(SenderPteKey);
            byte[] sig = Signer.Sign(digest);
            SigWriter.Write(sig, 0, sig.Length);
            SigWriter.Close();
        }

        public bool IncludeSignature { get; set; }
        public Stream IvWriter { get; set; }
        public Stream DataWriter { get; set; }
        public Stream HashWriter { get; set; }
        public Stream KeyWriter { get; set; }
        public Stream SigWriter { get; set; }
        public IPteKey SenderPteKey { get; set; }
        public IPubKey RecipientPubKey { get; set; }
        public Stream Plaintext { get; set; }
        public SymmetricCrypto Symmetric { get; set; }
        public AsymmetricCrypto Asymmetric { get; set; }
        public DigestCrypto Digest { get; set; }
        public SignatureCrypto Signer { get; set; }
        public SymmetricKeyFactoryCrypto SymmetricKeyFactory { get; set; }
    }
}
