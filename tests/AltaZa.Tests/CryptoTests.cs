/*
 * Round-trip tests for the encryption layer. Three RSA key pairs are generated once into static
 * fields. PLF and PKCS#7 files are then written with ToPlfCryptoEncoding or ToPkcs7CryptoEncoding
 * and read back through FromCryptoEncoding.GetInstance, which picks the reader from the file's own
 * bytes. A participant built from the certificate alone has only a public key, which is enough to
 * encrypt for or to verify. Signing and unwrapping need the PKCS#12 file and its password. The
 * tests also check that an altered byte, a wrong sender or a wrong recipient makes decryption
 * return false or throw, and that unrecognised input and an unsupported cipher are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AltaZa.Crypto.BusinessLogic;
using AltaZa.Crypto.Encoding;
using AltaZa.Crypto.Engine;
using AltaZa.Crypto.Operation;
using Xunit;

namespace AltaZa.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Every participant and encoding gets this provider name, and NewKeyPair generates its
        /// keys with the matching Provider value, so all key and cipher work goes through one
        /// provider.
        /// </summary>
        private const string ProviderName = "BouncyCastle";
        /// <summary>
        /// Every generated PKCS#12 file is protected by this password, and WithPfx opens them all
        /// with it; the wrong-password check relies on any other string failing.
        /// </summary>
        private const string Password = "secret";

        // Certificate (DER) and PKCS#12 file of each participant, made once through SelfSignedKeyPair.
        private static readonly byte[][] Alice = NewKeyPair("CN=Alice");
        private static readonly byte[][] Bob = NewKeyPair("CN=Bob");
        /// <summary>
        /// Carol is never the intended recipient or signer; she serves only as the wrong key in the
        /// negative checks.
        /// </summary>
        private static readonly byte[][] Carol = NewKeyPair("CN=Carol");
        /// <summary>
        /// At 20000 bytes the content spans many cipher blocks. Casting i * 7 to byte keeps the low
        /// eight bits, so i = 37 gives 259, stored as 3; since 7 and 256 share no factor, each run
        /// of 256 values holds every byte.
        /// </summary>
        private static readonly byte[] Plaintext = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Runs the generator's three init calls before Generate and returns the DER certificate at
        /// index 0 and the PKCS#12 bytes at index 1. The key is 1024-bit RSA, subject and issuer
        /// are both the given name, and the validity runs from a day ago to a year ahead.
        /// </summary>
        private static byte[][] NewKeyPair(string name)
        {
            var generator = new SelfSignedKeyPair();
            generator.InitCrypto(AsymmetricAlgorithmId.RSA, Provider.BouncyCastle, 1024);
            generator.InitX509(name, new byte[] { 1, 2, 3 }, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), name, SignatureId.SHA1withRSA, true);
            generator.InitPkcs12("key", Password);
            var cert = new MemoryStream();
            var pfx = new MemoryStream();
            generator.Generate(cert, pfx);
            return new[] { cert.ToArray(), pfx.ToArray() };
        }

        private static CryptoParticipant WithCert(byte[][] keyPair)
        {
            // A participant built from the certificate alone, usable as the recipient to encrypt
            // for or as the sender whose signature is checked.
            return new CryptoParticipant(new MemoryStream(keyPair[0]), ProviderName);
        }

        private static CryptoParticipant WithPfx(byte[][] keyPair)
        {
            // Opening the PKCS#12 file with Password also yields the private key, which signing
            // and unwrapping the content key require.
            return new CryptoParticipant(new MemoryStream(keyPair[1]), Password, ProviderName);
        }

        /// <summary>
        /// The caller must already have set the sender, recipient and options; only the provider is
        /// filled in here before the shared Plaintext is encrypted into memory.
        /// </summary>
        private static byte[] Encrypt(IToCryptoEncoding to)
        {
            var output = new MemoryStream();
            to.CryptoProviderName = ProviderName;
            to.Encrypt(new MemoryStream(Plaintext), output);
            return output.ToArray();
        }

        /// <summary>
        /// GetInstance reads the file to choose the reader class, so Decrypt later gets a second,
        /// fresh stream over the same bytes.
        /// </summary>
        private static FromCryptoEncoding Reader(byte[] file, byte[][] recipient)
        {
            FromCryptoEncoding from = FromCryptoEncoding.GetInstance(new MemoryStream(file));
            from.CryptoProviderName = ProviderName;
            from.Recipient = WithPfx(recipient);
            return from;
        }

        /// <summary>
        /// Returns the reader's verdict instead of throwing, so callers can assert false for a
        /// failed hash or signature check; the output bytes are handed back even when the verdict
        /// is false.
        /// </summary>
        private static bool Decrypt(FromCryptoEncoding from, byte[] file, out byte[] plaintext)
        {
            var output = new MemoryStream();
            bool ok = from.Decrypt(new MemoryStream(file), output);
            plaintext = output.ToArray();
            return ok;
        }

        /// <summary>
        /// Detection and extraction each get their own stream over the file; the result is empty
        /// when no signer certificate was written.
        /// </summary>
        private static string[] SignerSubjects(byte[] file)
        {
            return FromCryptoEncoding.GetInstance(new MemoryStream(file)).GetSignerCert(new MemoryStream(file)).Select(c => c.Subject).ToArray();
        }

        /// <summary>
        /// XOR with 0x55 changes four bits, so the copy always differs at that index, and the
        /// caller's array is left untouched.
        /// </summary>
        private static byte[] WithByteFlipped(byte[] file, int index)
        {
            byte[] copy = (byte[])file.Clone();
            copy[index] ^= 0x55;
            return copy;
        }

        [Fact]
        public void SelfSignedKeyPairWritesCertificateAndPfxThatLoad()
        {
            CryptoParticipant fromPfx = WithPfx(Alice);
            CryptoParticipant fromCert = WithCert(Alice);

            Assert.Equal("CN=Alice", fromPfx.X509Certificate.Subject);
            Assert.Equal("CN=Alice", fromPfx.X509Certificate.Issuer);
            Assert.Equal(Alice[0], fromPfx.X509Certificate.GetRawCertData());
            Assert.Equal(Alice[0], fromCert.X509Certificate.GetRawCertData());
            Assert.NotNull(fromPfx.PrivateKey);
            Assert.NotNull(fromCert.PublicKey);

            // SodaBox matches this text (ignoring case) to tell the user the password is wrong.
            var wrong = Assert.Throws<IOException>(() => new CryptoParticipant(new MemoryStream(Alice[1]), "wrong", ProviderName));
            Assert.Equal("PKCS12 key store mac invalid - wrong password or corrupted file.", wrong.Message, ignoreCase: true);
        }

        [Fact]
        public void PlfEncryptsAndDecrypts()
        {
            // Signed with the certificate inside, signed without it, and neither.
            foreach (bool[] signAndCert in new[] { new[] { true, true }, new[] { true, false }, new[] { false, false } })
            {
                // The first flag asks for a signature and the second for the sender's certificate
                // inside the file; the pair false/true is not tried.
                byte[] file = Encrypt(new ToPlfCryptoEncoding
                {
                    IncludeSignature = signAndCert[0],
                    IncludeSignerCert = signAndCert[1],
                    Sender = WithPfx(Alice),
                    Recipient = WithCert(Bob)
                });
                // A PLF file opens with the two ASCII characters of the SL magic number.
                Assert.Equal("SL", System.Text.Encoding.ASCII.GetString(file, 0, 2));

                FromCryptoEncoding from = Reader(file, Bob);
                Assert.Equal(CryptoEncoding.Plf, from.CryptoEncoding);
                if (signAndCert[0] && !signAndCert[1])
                {
                    // Without the certificate in the file, the signature needs the sender given.
                    Assert.Throws<InvalidOperationException>(() => from.Decrypt(new MemoryStream(file), new MemoryStream()));
                    ((FromPlfCryptoEncoding)from).Sender = WithCert(Alice);
                }
                byte[] plaintext;
                Assert.True(Decrypt(from, file, out plaintext));
                Assert.Equal(Plaintext, plaintext);
                // An embedded signer certificate is present exactly when IncludeSignerCert was
                // true.
                Assert.Equal(signAndCert[1] ? new[] { "CN=Alice" } : new string[0], SignerSubjects(file));
            }

            // CTR, as OidRepository names it: signed, read back, and the content section is not the plaintext.
            var ctr = new ToPlfCryptoEncoding { SymmetricEngineSpec = new SymmetricEngineSpec("AES/CTR/None"), Sender = WithPfx(Alice), Recipient = WithCert(Bob) };
            byte[] ctrFile = Encrypt(ctr);
            byte[] ctrPlaintext;
            Assert.True(Decrypt(Reader(ctrFile, Bob), ctrFile, out ctrPlaintext));
            Assert.Equal(Plaintext, ctrPlaintext);
            // BitConverter.ToString gives hyphenated hex, so this substring search checks that the
            // first 32 plaintext bytes never appear in order anywhere in the file.
            Assert.DoesNotContain(BitConverter.ToString(Plaintext, 0, 32), BitConverter.ToString(ctrFile));

            byte[] signed = Encrypt(new ToPlfCryptoEncoding { Sender = WithPfx(Alice), Recipient = WithCert(Bob) });
            // A content byte altered: the decrypted hash no longer matches.
            byte[] altered = WithByteFlipped(signed, signed.Length / 2);
            // Half the file length lands inside the content section because the 20000 content
            // bytes make up most of the file; the mismatch is reported as false, not thrown.
            Assert.False(Decrypt(Reader(altered, Bob), altered, out _));
            // A signature checked with another sender's key is refused.
            FromPlfCryptoEncoding wrongSender = (FromPlfCryptoEncoding)Reader(signed, Bob);
            wrongSender.Sender = WithCert(Carol);
            Assert.False(Decrypt(wrongSender, signed, out _));
            // Another recipient's key cannot unwrap the content key.
            Assert.ThrowsAny<Exception>(() => Decrypt(Reader(signed, Carol), signed, out _));
        }

        [Fact]
        public void Pkcs7EncryptsAndDecryptsWithSignatureChecked()
        {
            var aes = new SymmetricEngineSpec(SymmetricAlgorithmId.AES, SymmetricCipherMode.CBC, PaddingMode.PKCS7);
            // A null spec leaves the encoding's default cipher in place, so both the default and
            // an explicit AES/CBC/PKCS7 spec are round-tripped.
            foreach (SymmetricEngineSpec spec in new[] { null, aes })
            {
                var to = new ToPkcs7CryptoEncoding { Sender = WithPfx(Alice), Recipient = WithCert(Bob) };
                if (spec != null)
                {
                    to.SymmetricEngineSpec = spec;
                }
                byte[] file = Encrypt(to);

                FromCryptoEncoding from = Reader(file, Bob);
                Assert.Equal(CryptoEncoding.Pkcs7, from.CryptoEncoding);
                byte[] plaintext;
                Assert.True(Decrypt(from, file, out plaintext));
                Assert.Equal(Plaintext, plaintext);
                // Unlike PLF, no option is set here, yet the sender's certificate is expected in
                // every PKCS#7 file.
                Assert.Equal(new[] { "CN=Alice" }, SignerSubjects(file));

                // A content byte altered: the signed hash no longer matches the content.
                byte[] altered = WithByteFlipped(file, file.Length / 2);
                Assert.False(Decrypt(Reader(altered, Bob), altered, out _));
            }

            // The envelope names the cipher the content is encrypted with, and PKCS#7 has no
            // identifier for CTR, so a CTR spec is refused instead of being labelled CBC.
            var ctr = new ToPkcs7CryptoEncoding { SymmetricEngineSpec = new SymmetricEngineSpec("AES/CTR/None"), Sender = WithPfx(Alice), Recipient = WithCert(Bob) };
            Assert.ThrowsAny<Exception>(() => Encrypt(ctr));
        }

        [Fact]
        public void OtherFilesAreNotSupported()
        {
            // The plaintext is neither PLF nor PKCS#7, so detection fails, and the exact message
            // text is asserted.
            var e = Assert.Throws<ArgumentException>(() => FromCryptoEncoding.GetInstance(new MemoryStream(Plaintext)));
            Assert.Equal("Crypto encoding not supported", e.Message);
        }
    }
}
