/*
 * Pairs a sender's public key with a stream holding a signature.
 */
using System.IO;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.Operation
{
    internal sealed class SenderPubKeyAndSignature
    {
        public IPubKey PubKey { get; set; }
        public Stream Signature { get; set; }
    }
}
