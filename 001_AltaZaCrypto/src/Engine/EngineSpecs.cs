using System;
using System.Security.Cryptography;

namespace AltaZa.Crypto.Engine
{
    /// <summary>
    /// A symmetric cipher as "ALG/MODE/PADDING", e.g. "AES/CBC/PKCS7".
    /// </summary>
    public class SymmetricEngineSpec
    {
        /// <summary>
        /// Parses "ALG/MODE/PADDING".
        /// </summary>
        public SymmetricEngineSpec(string spec)
            : this((SymmetricAlgorithmId)Enum.Parse(typeof(SymmetricAlgorithmId), spec.Split('/')[0]),
                   (SymmetricCipherMode)Enum.Parse(typeof(SymmetricCipherMode), spec.Split('/')[1]),
                   (PaddingMode)Enum.Parse(typeof(PaddingMode), spec.Split('/')[2]))
        {
        }

        /// <summary>
        /// Combines algorithm, mode and padding.
        /// </summary>
        public SymmetricEngineSpec(SymmetricAlgorithmId algorithm, SymmetricCipherMode mode, PaddingMode padding)
        {
            SymmetricAlgorithmId = algorithm;
            CipherMode = mode;
            Padding = padding;
        }

        /// <summary>
        /// The algorithm.
        /// </summary>
        public SymmetricAlgorithmId SymmetricAlgorithmId { get; private set; }

        internal SymmetricCipherMode CipherMode { get; private set; }

        internal PaddingMode Padding { get; private set; }

        /// <summary>
        /// "ALG/MODE/PADDING", the form the string constructor parses.
        /// </summary>
        public override string ToString()
        {
            return SymmetricAlgorithmId + "/" + CipherMode + "/" + Padding;
        }
    }

    /// <summary>
    /// An asymmetric cipher as "ALG/None/PADDING", e.g. "RSA/None/PKCS1".
    /// </summary>
    public class AsymmetricEngineSpec
    {
        private const string PaddingSuffix = "_PADDING";
        private readonly AsymmetricAlgorithmId _algorithm;
        private readonly AsymmetricPaddingMode _padding;

        /// <summary>
        /// Parses "ALG/None/PADDING".
        /// </summary>
        public AsymmetricEngineSpec(string spec)
            : this((AsymmetricAlgorithmId)Enum.Parse(typeof(AsymmetricAlgorithmId), spec.Split('/')[0]),
                   (AsymmetricPaddingMode)Enum.Parse(typeof(AsymmetricPaddingMode), spec.Split('/')[2] + PaddingSuffix))
        {
        }

        /// <summary>
        /// Combines algorithm and padding.
        /// </summary>
        public AsymmetricEngineSpec(AsymmetricAlgorithmId algorithm, AsymmetricPaddingMode padding)
        {
            _algorithm = algorithm;
            _padding = padding;
        }

        /// <summary>
        /// "ALG/None/PADDING", the form the string constructor parses.
        /// </summary>
        public override string ToString()
        {
            return _algorithm + "/None/" + _padding.ToString().Replace(PaddingSuffix, "");
        }
    }
}
