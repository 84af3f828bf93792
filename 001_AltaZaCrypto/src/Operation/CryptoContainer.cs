/*
 * Bundles the five crypto engines that one encode or decode run needs and hands them out through
 * internal getters. Each engine is created from the same provider name and its own algorithm
 * choice. A container is built once per operation, for example by
 * FromPlfCryptoEncoding.GetCryptoContainer, and its engines are passed to the encryptor or
 * decryptor.
 */
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.Operation
{
    public class CryptoContainer
    {
        private SymmetricKeyFactoryCrypto _symKeyFactory;
        private SymmetricCrypto _sym;
        private AsymmetricCrypto _asym;
        private DigestCrypto _dig;
        private SignatureCrypto _sig;

        public CryptoContainer(string provider,
            SymmetricAlgorithmId symKeyAlgo, SymmetricEngineSpec symAlgo,
            AsymmetricEngineSpec asymAlgo,
            DigestId digestAlgo, SignatureId signatureAlgo)
        {
            // The key factory is chosen by the bare key algorithm, while the symmetric engine
            // takes the full cipher spec.
            _symKeyFactory = SymmetricKeyFactoryCrypto.GetInstance(symKeyAlgo, provider);
            _sym = SymmetricCrypto.GetInstance(symAlgo, provider);
            _asym = AsymmetricCrypto.GetInstance(asymAlgo, provider);
            _dig = DigestCrypto.GetInstance(digestAlgo, provider);
            _sig = SignatureCrypto.GetInstance(signatureAlgo, provider);
        }

        /// <summary>
        /// Used when no signature is involved. The signature engine is never created, so
        /// SignatureCrypto returns null and consumers must not sign or verify with it.
        /// </summary>
        public CryptoContainer(string provider,
            SymmetricAlgorithmId symKeyAlgo, SymmetricEngineSpec symAlgo,
            AsymmetricEngineSpec asymAlgo,
            DigestId digestAlgo)
        {
            _symKeyFactory = SymmetricKeyFactoryCrypto.GetInstance(symKeyAlgo, provider);
            _sym = SymmetricCrypto.GetInstance(symAlgo, provider);
            _asym = AsymmetricCrypto.GetInstance(asymAlgo, provider);
            _dig = DigestCrypto.GetInstance(digestAlgo, provider);
        }

        internal SymmetricKeyFactoryCrypto SymmetricKeyFactoryCrypto
        {
            get { return _symKeyFactory; }
        }

        internal SymmetricCrypto SymmetricCrypto
        {
            get { return _sym; }
        }

        internal AsymmetricCrypto AsymmetricCrypto
        {
            get { return _asym; }
        }

        internal DigestCrypto DigestCrypto
        {
            get { return _dig; }
        }

        internal SignatureCrypto SignatureCrypto
        {
            get { return _sig; }
        }
    }
}
