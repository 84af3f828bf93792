/*
 * Picks the decoder for an encrypted stream by probing its leading format: PLF first, then PKCS#7,
 * rewinding to the start before each probe. Subclasses supply decryption, signer certificate
 * extraction, the provider name and the recipient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Crypto.Encoding;

namespace AltaZa.Crypto.BusinessLogic
{
    public abstract class FromCryptoEncoding
    {
        public abstract CryptoEncoding CryptoEncoding { get; }
        public abstract string CryptoProviderName { get; set; }
        public abstract CryptoParticipant Recipient { get; set; }
        public abstract bool Decrypt(Stream ciphertext, Stream plaintext);
        public abstract IEnumerable<X509Certificate> GetSignerCert(Stream input);

        public static FromCryptoEncoding GetInstance(Stream ciphertext)
        {
            if (!ciphertext.CanSeek)
            {
                throw new ArgumentException("Ciphertext stream must be seekable");
            }
            // Each probe reads from the stream, so the rewind before it lets the second check see
            // the same start. A non-seekable stream is rejected earlier for this reason.
            if (Plf.IsPlfEncoding(SeekToBeginningOfStream(ciphertext)))
            {
                return new FromPlfCryptoEncoding();
            }
            if (Pkcs7Reader.IsPkcs7Encoding(SeekToBeginningOfStream(ciphertext)))
            {
                return new FromPkcs7CryptoEncoding();
            }
            throw new ArgumentException("Crypto encoding not supported");
        }

        private static Stream SeekToBeginningOfStream(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
    }
}
