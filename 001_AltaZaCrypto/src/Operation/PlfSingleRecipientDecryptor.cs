/*
 * Decrypts a PLF message for one recipient, checks its integrity and, optionally, the sender's
 * signature. DecryptSuccessful recovers the content key with the recipient's private key and
 * initialises the symmetric cipher with it and the IV. It streams decrypted data into Plaintext
 * while digesting it, then decrypts the stored hash with the same cipher and compares it with the
 * computed hash. Only when VerifySig is set is the signature over that hash checked with the
 * sender's public key. Input streams are read fully and closed here; Plaintext stays open.
 */
using System;
using System.IO;
using AltaZa.Crypto.Engine;
using AltaZa.Util.IO;
using System.Linq;

namespace AltaZa.Crypto.Operation
{
    /// <summary>
    /// Decrypts the following Plf:
    /// 2a) If VERIFICATION needed, MUST include SENDER'S PUB KEY, in CERT or in RAW KEY format
    /// 2b) If VERIFICATION not needed, NO SENDER'S PUB KEY needed
    /// 3) ALWAYS require RECIPIENT STUFF
    /// </summary>
    internal class PlfSingleRecipientDecryptor : IDecryptor
    {
        #region Constructor
        public PlfSingleRecipientDecryptor() { }
        #endregion Constructor

        #region Input Validation
        private void validateNotNull()
        {
            // These inputs are required in every case; the sender key and the signature are also
            // required when verification is on.
            if (RecipientPteKey == null || Iv == null || EncryptedKey == null || EncryptedData== null || EncryptedHash == null || Plaintext == null || Symmetric == null || Asymmetric == null)
            {
                throw new System.ArgumentNullException();
            }
            if (VerifySig)
            {
                if (SenderPubKey == null || Signature == null)
                {
                    throw new System.ArgumentNullException();
                }
            }
        }
        #endregion Input Validation

        public bool DecryptSuccessful()
        {
            validateNotNull();

            ISecretKey key = DecryptKey();
            InitSymCipher(key);

            byte[] generatedHash = DecryptDataAndGenerateHash(key);
            // The encrypted hash is decrypted after the data, using the cipher that InitSymCipher
            // set up.
            byte[] recoveredHashedValue = DecryptHash();

            // A hash mismatch returns false before any signature work, although Plaintext already
            // holds the decrypted data.
            if (!VerifyHash(recoveredHashedValue, generatedHash))
            {
                return false;
            }
            // Passing the recovered hash is the same as passing the generated one, because the two
            // were just shown to be equal.
            if (!VerifySignature(recoveredHashedValue))
            {
                return false;
            }

            Zeroize(recoveredHashedValue);
            Zeroize(generatedHash);
            return true;
        }

        private ISecretKey DecryptKey()
        {
            Asymmetric.Init(OperationMode.Decrypt, RecipientPteKey);
            byte[] decryptedSecretKey;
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
            // In the constructor call the name denotes the Iv type, while the argument refers to
            // the Iv stream property of the same name; C# resolves each from its context.
            Iv iv = new Iv(ReadTillEndOfStream(Iv));
            Symmetric.Init(OperationMode.Decrypt, key, iv);
        }

        private byte[] DecryptDataAndGenerateHash(ISecretKey key)
        {
            Stream decryptStream = Symmetric.GetDecryptStream(EncryptedData);
            // NonClosingWrapperStream keeps Plaintext open after the digest stream is closed.
            DigestCryptoStream digestStream = Digest.GetDigestStream(new NonClosingWrapperStream(Plaintext));

            #region Decrypt and Generate Hash

            StreamExtension.CopyTo(decryptStream, digestStream);
            EncryptedData.Close();
            decryptStream.Close();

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
        /// 1) Retrieves the encrypted hashed value
        /// 2) Decrypts it
        /// </summary>
        private byte[] DecryptHash()
        {
            return Symmetric.DecryptComplete(ReadTillEndOfStream(EncryptedHash));
        }

        /// <summary>
        /// Verifies if the decrypted hashed value VS sender's generate hash value
        /// </summary>
        private bool VerifyHash(byte[] recovered, byte[] generated)
        {
            // SequenceEqual needs equal lengths and equal bytes in order, so a truncated hash also
            // fails.
            if(!recovered.SequenceEqual(generated)) {
                return false;   //The hashed value cannot be verified
            }
            return true;
        }

        /// <summary>
        /// 1) Signature is Sign(Hash), using Sender's private key
        /// 2) Use the Sender's pub key to verify it
        /// </summary>
        /// <remarks>
        /// The Hash can be derived from
        /// 1) generatedHash (i.e. ((DecryptedData) + (SignatureMandatory?Data) + (NonMandatory Data = Hash Algo Name + Pub Key Algo Name))
        /// 2) recovered (i.e. after decrypting EncryptedHash)
        /// In the case where #2 is (NonMandatory Data), THEN the same Signer instance cannot be used
        /// because the internal state changes during Update.
        /// HOWEVER, #1 is stronger b/c it is safe from the server having modified (i.e NonMandatory Data)
        /// causing the verification to fail because sign(NonMandatory Data) is not part of Signature.
        /// </remarks>
        private bool VerifySignature(byte[] hash)
        {
            if (!VerifySig)
            {
                return true;    //Signature is not verified, but decryption is sucessful
            }
            Signer.InitVerify(SenderPubKey);
            // Verify treats the hash bytes as the signed data and reads the whole signature stream
            // first.
            if (!Signer.Verify(hash, ReadTillEndOfStream(Signature)))
            {
                return false;   //Unauthenticated sender
            }
            return true;
        }
        #region Properties
        /// <summary>
        /// Defaults to false, so the signature step is skipped unless a caller sets this.
        /// </summary>
        public bool VerifySig { get; set; }

        public Stream Plaintext { get; set; }

        public IPteKey RecipientPteKey { get; set; }
        public IPubKey SenderPubKey { get; set; }
        
        public Stream Iv { get; set; }
        public Stream EncryptedKey { get; set; }

        public Stream EncryptedData { get; set; }
        public Stream EncryptedHash { get; set; }

        public Stream Signature { get; set; }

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
