using Org.BouncyCastle.Crypto;

namespace AltaZa.Crypto.Engine
{
    /// <summary>
    /// A public key, as loaded from a certificate or generated.
    /// </summary>
    public interface IPubKey
    {
    }

    /// <summary>
    /// A private key, as loaded from a PKCS#12 file or generated.
    /// </summary>
    public interface IPteKey
    {
    }

    /// <summary>
    /// A symmetric key.
    /// </summary>
    public interface ISecretKey
    {
        /// <summary>
        /// The key bytes.
        /// </summary>
        byte[] RawKey { get; }
    }

    /// <summary>
    /// An initialisation vector of one cipher block.
    /// </summary>
    public class Iv
    {
        /// <summary>
        /// Wraps the given IV bytes.
        /// </summary>
        public Iv(byte[] iv)
        {
            IV = iv;
        }

        /// <summary>
        /// The IV bytes.
        /// </summary>
        public byte[] IV { get; private set; }
    }

    /// <summary>
    /// A generated public and private key.
    /// </summary>
    public class KeyPair
    {
        internal KeyPair(IPubKey pubKey, IPteKey pteKey)
        {
            PubKey = pubKey;
            PteKey = pteKey;
        }

        /// <summary>
        /// The public key.
        /// </summary>
        public IPubKey PubKey { get; private set; }

        /// <summary>
        /// The private key.
        /// </summary>
        public IPteKey PteKey { get; private set; }
    }

    internal sealed class AsymmetricKey : IPubKey, IPteKey
    {
        internal AsymmetricKey(AsymmetricKeyParameter parameter)
        {
            Parameter = parameter;
        }

        internal AsymmetricKeyParameter Parameter { get; private set; }

        internal static AsymmetricKeyParameter Of(object key)
        {
            return ((AsymmetricKey)key).Parameter;
        }
    }

    internal sealed class SecretKey : ISecretKey
    {
        internal SecretKey(byte[] rawKey)
        {
            RawKey = rawKey;
        }

        public byte[] RawKey { get; private set; }
    }
}
