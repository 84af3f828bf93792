using System.IO;
using AltaZa.Util.IO;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace AltaZa.Crypto.Engine
{
    /// <summary>
    /// Makes symmetric keys: 256 bits for AES, 192 bits for DESede.
    /// </summary>
    public class SymmetricKeyFactoryCrypto
    {
        private readonly SymmetricAlgorithmId _algorithm;

        private SymmetricKeyFactoryCrypto(SymmetricAlgorithmId algorithm)
        {
            _algorithm = algorithm;
        }

        /// <summary>
        /// A key factory for the algorithm; every provider name gives the BouncyCastle one.
        /// </summary>
        public static SymmetricKeyFactoryCrypto GetInstance(SymmetricAlgorithmId algorithm, string provider)
        {
            return new SymmetricKeyFactoryCrypto(algorithm);
        }

        /// <summary>
        /// A new random key.
        /// </summary>
        public ISecretKey GenerateSecretKey()
        {
            return new SecretKey(GeneratorUtilities.GetKeyGenerator(_algorithm == SymmetricAlgorithmId.AES ? "AES256" : "DESEDE3").GenerateKey());
        }

        /// <summary>
        /// Wraps key bytes, e.g. a decrypted content key.
        /// </summary>
        public ISecretKey RecoverSecretKey(byte[] rawKey)
        {
            return new SecretKey(rawKey);
        }
    }

    /// <summary>
    /// A symmetric cipher; Init sets the direction, key and IV for the streams and the one-shot calls.
    /// </summary>
    public class SymmetricCrypto
    {
        private readonly SymmetricEngineSpec _spec;
        private bool _forEncryption;
        private ICipherParameters _parameters;

        private SymmetricCrypto(SymmetricEngineSpec spec)
        {
            _spec = spec;
        }

        /// <summary>
        /// A cipher for the spec; every provider name gives the BouncyCastle one.
        /// </summary>
        public static SymmetricCrypto GetInstance(SymmetricEngineSpec spec, string provider)
        {
            return new SymmetricCrypto(spec);
        }

        /// <summary>
        /// A random IV of one block; needs no Init.
        /// </summary>
        public Iv GenerateIv()
        {
            byte[] iv = new byte[CipherUtilities.GetCipher(CipherName()).GetBlockSize()];
            new SecureRandom().NextBytes(iv);
            return new Iv(iv);
        }

        /// <summary>
        /// Sets direction, key and IV.
        /// </summary>
        public void Init(OperationMode mode, ISecretKey key, Iv iv)
        {
            _forEncryption = mode == OperationMode.Encrypt;
            _parameters = new ParametersWithIV(ParameterUtilities.CreateKeyParameter(_spec.SymmetricAlgorithmId.ToString(), key.RawKey), iv.IV);
        }

        /// <summary>
        /// A stream that encrypts what is written into ciphertextSink; its first Close writes the
        /// last padded block and closes ciphertextSink.
        /// </summary>
        public Stream GetEncryptStream(Stream ciphertextSink)
        {
            return new CallbackOnCloseStream(new CipherStream(ciphertextSink, null, NewCipher()));
        }

        /// <summary>
        /// A stream that reads ciphertextSource to its end and returns the plaintext.
        /// </summary>
        public Stream GetDecryptStream(Stream ciphertextSource)
        {
            return new CipherStream(ciphertextSource, NewCipher(), null);
        }

        /// <summary>
        /// Encrypts data whole with the key and IV of Init, apart from any stream.
        /// </summary>
        public byte[] EncryptComplete(byte[] data)
        {
            return NewCipher().DoFinal(data);
        }

        /// <summary>
        /// Decrypts data whole with the key and IV of Init, apart from any stream.
        /// </summary>
        public byte[] DecryptComplete(byte[] data)
        {
            return NewCipher().DoFinal(data);
        }

        private string CipherName()
        {
            string padding = _spec.Padding == System.Security.Cryptography.PaddingMode.None ? "NO" : _spec.Padding.ToString();
            return _spec.SymmetricAlgorithmId + "/" + _spec.CipherMode + "/" + padding + "PADDING";
        }

        private IBufferedCipher NewCipher()
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher(CipherName());
            cipher.Init(_forEncryption, _parameters);
            return cipher;
        }
    }

    /// <summary>
    /// RSA with PKCS#1 v1.5 padding: encrypts with a public key, decrypts with a private key.
    /// </summary>
    public class AsymmetricCrypto
    {
        private readonly IAsymmetricBlockCipher _cipher = new Pkcs1Encoding(new RsaBlindedEngine());

        private AsymmetricCrypto()
        {
        }

        /// <summary>
        /// A cipher for the spec (RSA/None/PKCS1); every provider name gives the BouncyCastle one.
        /// </summary>
        public static AsymmetricCrypto GetInstance(AsymmetricEngineSpec spec, string provider)
        {
            return new AsymmetricCrypto();
        }

        /// <summary>
        /// Sets direction and public key.
        /// </summary>
        public void Init(OperationMode mode, IPubKey key)
        {
            _cipher.Init(mode == OperationMode.Encrypt, AsymmetricKey.Of(key));
        }

        /// <summary>
        /// Sets direction and private key.
        /// </summary>
        public void Init(OperationMode mode, IPteKey key)
        {
            _cipher.Init(mode == OperationMode.Encrypt, AsymmetricKey.Of(key));
        }

        /// <summary>
        /// Encrypts one block, e.g. a content key.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            return _cipher.ProcessBlock(data, 0, data.Length);
        }

        /// <summary>
        /// Decrypts one block.
        /// </summary>
        public byte[] Decrypt(byte[] data)
        {
            return _cipher.ProcessBlock(data, 0, data.Length);
        }
    }

    /// <summary>
    /// A message digest.
    /// </summary>
    public class DigestCrypto
    {
        private readonly IDigest _digest;

        private DigestCrypto(IDigest digest)
        {
            _digest = digest;
        }

        /// <summary>
        /// A digest for the id; every provider name gives the BouncyCastle one.
        /// </summary>
        public static DigestCrypto GetInstance(DigestId digest, string provider)
        {
            return new DigestCrypto(DigestUtilities.GetDigest(digest.ToString()));
        }

        /// <summary>
        /// A stream that writes through to inner and digests what passes.
        /// </summary>
        public DigestCryptoStream GetDigestStream(Stream inner)
        {
            return new DigestCryptoStream(inner, _digest);
        }

        /// <summary>
        /// Adds data to the digest.
        /// </summary>
        public void Update(byte[] data)
        {
            _digest.BlockUpdate(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Writes through to an inner stream and digests what passes.
    /// </summary>
    public class DigestCryptoStream : CallbackOnCloseStream
    {
        private readonly IDigest _digest;

        internal DigestCryptoStream(Stream inner, IDigest digest)
            : base(new DigestStream(inner, null, digest))
        {
            _digest = digest;
        }

        /// <summary>
        /// Closes this stream and the inner one, and returns the digest of all bytes written.
        /// </summary>
        public byte[] CloseAndGetHashValue()
        {
            Close();
            return DigestUtilities.DoFinal(_digest);
        }
    }

    /// <summary>
    /// RSASSA-PKCS1-v1_5 signatures: Sign/Verify hash the data, SignHash/VerifyHash take a SHA-1 hash.
    /// </summary>
    public class SignatureCrypto
    {
        private readonly SignatureId _algorithm;
        private AsymmetricKeyParameter _key;

        private SignatureCrypto(SignatureId algorithm)
        {
            _algorithm = algorithm;
        }

        /// <summary>
        /// A signer for the id; every provider name gives the BouncyCastle one.
        /// </summary>
        public static SignatureCrypto GetInstance(SignatureId algorithm, string provider)
        {
            return new SignatureCrypto(algorithm);
        }

        /// <summary>
        /// Sets the private key to sign with.
        /// </summary>
        public void InitSign(IPteKey key)
        {
            _key = AsymmetricKey.Of(key);
        }

        /// <summary>
        /// Sets the public key to verify with.
        /// </summary>
        public void InitVerify(IPubKey key)
        {
            _key = AsymmetricKey.Of(key);
        }

        /// <summary>
        /// Signs data, hashing it first.
        /// </summary>
        public byte[] Sign(byte[] data)
        {
            return Feed(SignerUtilities.GetSigner(_algorithm.ToString()), true, data).GenerateSignature();
        }

        /// <summary>
        /// Verifies a signature made by Sign.
        /// </summary>
        public bool Verify(byte[] data, byte[] signature)
        {
            return Feed(SignerUtilities.GetSigner(_algorithm.ToString()), false, data).VerifySignature(signature);
        }

        /// <summary>
        /// Signs a precomputed SHA-1 hash (PKCS#1 v1.5 over its DigestInfo), as a PKCS#7 encryptedDigest.
        /// </summary>
        public byte[] SignHash(byte[] hash)
        {
            return Feed(new RsaDigestSigner(new NullDigest(), OiwObjectIdentifiers.IdSha1), true, hash).GenerateSignature();
        }

        /// <summary>
        /// Verifies a signature made by SignHash.
        /// </summary>
        public bool VerifyHash(byte[] hash, byte[] signature)
        {
            return Feed(new RsaDigestSigner(new NullDigest(), OiwObjectIdentifiers.IdSha1), false, hash).VerifySignature(signature);
        }

        private ISigner Feed(ISigner signer, bool forSigning, byte[] data)
        {
            signer.Init(forSigning, _key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer;
        }
    }
}
