/*
 * Decrypts a PLF-encoded stream for one recipient and can verify the sender's signature. Decrypt
 * first looks for a signer certificate inside the input and rewinds it. It then opens a PLF
 * reader, decides whether a signature is both wanted and present, and checks the needed keys. Next
 * it turns the stored algorithm identifiers into engines through OidRepository and
 * CryptoContainer. Finally it wraps each stored section (IV, encrypted key, data, hash, signature)
 * in a PlfEncoderToCryptoStream and hands them to PlfSingleRecipientDecryptor. The caller sets
 * Sender, Recipient, VerifySignatureIfAvailable and CryptoProviderName between construction and
 * Decrypt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Crypto.Encoding;
using AltaZa.Crypto.Engine;
using AltaZa.Crypto.Operation;
using AltaZa.Util.IO;

namespace AltaZa.Crypto.BusinessLogic
{
    public class FromPlfCryptoEncoding : FromCryptoEncoding
    {
        /// <summary>
        /// Defaults: the signature is checked whenever the input carries one, the provider is .NET,
        /// and sender and recipient start empty so the caller must fill in their keys. Instances
        /// are created only from inside this assembly, for example by
        /// FromCryptoEncoding.GetInstance.
        /// </summary>
        internal FromPlfCryptoEncoding()
        {
            VerifySignatureIfAvailable = true;
            CryptoProviderName = Provider.DotNet.ToString();
            Sender = new CryptoParticipant();
            Recipient = new CryptoParticipant();
        }

        /// <summary>
        /// Throws ArgumentNullException, without a parameter name, at the first null argument. An
        /// empty argument list passes.
        /// </summary>
        private static void ValidateNotNull(params object[] objs)
        {
            foreach (object obj in objs)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException();
                }
            }
        }

        public override bool Decrypt(Stream input, Stream output)
        {
            ValidateNotNull(input, output);

            // Must run before Plf.GetReader. It reads the signer certificate from input and then
            // sets input.Position back to 0, so the reader below starts from the beginning.
            IPubKey pubKeyInEncryptFileOrProvidedPubKey = UsePubKeyInEncryptedFileIfAvailOrProvidedPubKey(input);

            Plf reader = Plf.GetReader(input);

            bool useSignature = IsSignatureVerificationRequiredAndSignatureAvailable(reader);
            ValidateRequiredParamAvailable(pubKeyInEncryptFileOrProvidedPubKey, useSignature);
            // The container's signature engine exists only when useSignature is true; otherwise
            // Signer below receives null.
            CryptoContainer cryptoContainer = GetCryptoContainer(reader, useSignature);

            // Slots 0–4 hold the IV, encrypted key, encrypted data, encrypted hash and signature,
            // matching the assignments below. Slot 4 is null when the signature is not verified.
            PlfEncoderToCryptoStream[] subReaders = InitSubReaders(reader, useSignature);

            PlfSingleRecipientDecryptor decryptor = new PlfSingleRecipientDecryptor()
            {
                VerifySig = useSignature,
                SenderPubKey = pubKeyInEncryptFileOrProvidedPubKey,
                RecipientPteKey = Recipient.PrivateKey,
                Iv = subReaders[0],
                EncryptedKey = subReaders[1],
                EncryptedData = subReaders[2],
                EncryptedHash = subReaders[3],
                Signature = subReaders[4],
                Plaintext = output,
                SymmetricKeyFactory = cryptoContainer.SymmetricKeyFactoryCrypto,
                Symmetric = cryptoContainer.SymmetricCrypto,
                Asymmetric = cryptoContainer.AsymmetricCrypto,
                Digest = cryptoContainer.DigestCrypto,
                Signer = cryptoContainer.SignatureCrypto
            };

            return decryptor.DecryptSuccessful();
        }

        /// <summary>
        /// A key the caller set on Sender.PublicKey always takes precedence. The certificate found
        /// in the input is used only when Sender is null or has no public key. Example: an embedded
        /// certificate plus a set Sender.PublicKey gives Sender.PublicKey. No certificate and no
        /// Sender key gives null, which ValidateRequiredParamAvailable rejects only when a
        /// signature must be verified.
        /// </summary>
        private IPubKey UsePubKeyInEncryptedFileIfAvailOrProvidedPubKey(Stream input)
        {
            IPubKey pubKeyInEncryptFileOrProvidedPubKey;
            bool foundInInput = GetPubKeyFoundInInputIfAvailable(input, out pubKeyInEncryptFileOrProvidedPubKey);
            if (!foundInInput || (Sender != null && Sender.PublicKey != null))
            {
                pubKeyInEncryptFileOrProvidedPubKey = Sender == null ? null : Sender.PublicKey;
            }
            return pubKeyInEncryptFileOrProvidedPubKey;
        }

        /// <summary>
        /// Copies the signer certificate into a temporary buffer and always rewinds input to 0,
        /// whether or not one was found. It then parses the buffer with the current provider to
        /// extract the certificate's public key.
        /// </summary>
        private bool GetPubKeyFoundInInputIfAvailable(Stream input, out IPubKey pubKey)
        {
            MemoryStream signerCert = new MemoryStream();
            bool signerCertAvailable = TryGetSignerCert(input, signerCert);
            input.Position = 0;

            if (signerCertAvailable)
            {
                signerCert.Position = 0;
                pubKey = PfxOrX509ContentRetrieval.GetX509Content(CryptoProviderName, signerCert).PubKey;
                return true;
            }

            pubKey = null;
            return false;
        }

        /// <summary>
        /// Returns an empty array when the signer certificate count header is below 1. Otherwise it
        /// returns a single certificate read from the SignerCert section, even when the count is
        /// larger.
        /// </summary>
        public override IEnumerable<X509Certificate> GetSignerCert(Stream input)
        {
            ValidateNotNull(input);
            
            Plf reader = Plf.GetReader(input);
            int signerCertCount = reader.Read(PlfData.GetReadCompleteData(PlfParam.SignerCertCount)).HeaderValue;

            if(signerCertCount < 1)
            {
                return new X509Certificate[]{};
            }

            PlfData x509 = reader.Read(PlfData.GetReadCompleteData(PlfParam.SignerCert));
            return new X509Certificate[]{
                PfxOrX509ContentRetrieval.GetX509Content(CryptoProviderName, new MemoryStream(x509.ContentValue)).X509Cert
            };
        }

        /// <summary>
        /// Writes the raw certificate bytes to output without rewinding either stream, so callers
        /// that reuse input must reset its position, as GetPubKeyFoundInInputIfAvailable does.
        /// Returns false and writes nothing when no signer certificate is recorded.
        /// </summary>
        public bool TryGetSignerCert(Stream input, Stream output)
        {
            ValidateNotNull(input);

            Plf reader = Plf.GetReader(input);
            int signerCertCount = reader.Read(PlfData.GetReadCompleteData(PlfParam.SignerCertCount)).HeaderValue;

            if (signerCertCount < 1)
            {
                return false;
            }

            PlfData x509 = reader.Read(PlfData.GetReadCompleteData(PlfParam.SignerCert));
            output.Write(x509.ContentValue, 0, x509.ContentValue.Length);
            return true;
        }

        /// <summary>
        /// The recipient's private key is always required; the sender's public key is required only
        /// when a signature will be verified.
        /// </summary>
        private void ValidateRequiredParamAvailable(IPubKey pubKey, bool useSignature)
        {
            if (Recipient.PrivateKey == null)
            {
                throw new InvalidOperationException("Recipient's private key not provided");
            }
            if (useSignature && pubKey == null)
            {
                throw new InvalidOperationException("Verification of signature is required and sender's X509 certificate is neither included in the encrypted file nor provided");
            }
        }

        /// <summary>
        /// Each GetAlgo call consumes one algorithm-identifier section. The content algorithm
        /// string gives both the key algorithm for the key factory (its first '/' part) and the
        /// full cipher spec. For example, "AES/CBC/PKCS7" yields the key algorithm name "AES" plus
        /// SymmetricEngineSpec "AES/CBC/PKCS7". Enum.Parse throws ArgumentException when a name is
        /// not a member of the target enum.
        /// </summary>
        private CryptoContainer GetCryptoContainer(Plf reader, bool signatureIncluded)
        {
            String contentEncryptionAlgo = GetAlgo(new EncryptedContentAlgoReader(reader));

            if (signatureIncluded)
            {
                return new CryptoContainer(
                    this.CryptoProviderName,
                    (SymmetricAlgorithmId)Enum.Parse(typeof(SymmetricAlgorithmId), GetKeyAlgo(contentEncryptionAlgo)),
                    new SymmetricEngineSpec(contentEncryptionAlgo),
                    new AsymmetricEngineSpec(GetAlgo(new EncryptedKeyAlgoReader(reader))),
                    (DigestId)Enum.Parse(typeof(DigestId), GetAlgo(new EncryptedHashAlgoReader(reader))),
                    (SignatureId)Enum.Parse(typeof(SignatureId), GetAlgo(new SignatureAlgoReader(reader)))
                    );
            }

            return new CryptoContainer(
                this.CryptoProviderName,
                (SymmetricAlgorithmId)Enum.Parse(typeof(SymmetricAlgorithmId), GetKeyAlgo(contentEncryptionAlgo)),
                new SymmetricEngineSpec(contentEncryptionAlgo),
                new AsymmetricEngineSpec(GetAlgo(new EncryptedKeyAlgoReader(reader))),
                (DigestId)Enum.Parse(typeof(DigestId), GetAlgo(new EncryptedHashAlgoReader(reader)))
                );
        }

        private void ValidateAllNotNull(bool signatureIncluded, Stream input, Stream output)
        {
            if (signatureIncluded)
            {
                ValidateNotNull(Sender.PublicKey);
            }
            ValidateNotNull(Recipient.PrivateKey, input, output);
        }

        /// <summary>
        /// Returns false when the caller disabled checking. Otherwise it returns true exactly when
        /// the SGNCount header is positive, so an unsigned file decrypts without verification even
        /// with checking on.
        /// </summary>
        private bool IsSignatureVerificationRequiredAndSignatureAvailable(Plf reader)
        {
            if (!VerifySignatureIfAvailable)
            {
                return false;
            }

            return reader.Read(PlfData.GetReadCompleteData(PlfParam.SGNCount)).HeaderValue > 0;
        }

        private IDecryptor GetDecryptor(bool verifySignature)
        {
            return new PlfSingleRecipientDecryptor
            {
                VerifySig = verifySignature
            };
        }

        /// <summary>
        /// Takes the text before the first '/', or the whole string when there is none.
        /// </summary>
        private static String GetKeyAlgo(string contentEncryptionAlgo)
        {
            return contentEncryptionAlgo.Split('/')[0];
        }

        /// <summary>
        /// The section holds an ASCII identifier, which the lookup maps back to the algorithm name
        /// through the second column of OidRepository. The stream is closed once fully read.
        /// </summary>
        private static String GetAlgo(PlfEncoderToCryptoStream data)
        {
            byte[] oidBytes = ReadTillEndOfStream(data);
            String oid = System.Text.Encoding.ASCII.GetString(oidBytes);
            return OidRepository.GetInstance().GetBySecond(oid);
        }

        private static byte[] ReadTillEndOfStream(Stream s)
        {
            byte[] src = s.ToByteArray();
            s.Close();
            return src;
        }

        private PlfEncoderToCryptoStream[] InitSubReaders(Plf reader, bool verifySignature)
        {
            PlfEncoderToCryptoStream[] subReaders = new PlfEncoderToCryptoStream[5];
            subReaders[0] = new IvReader(reader);
            subReaders[1] = new EncryptedKeyReader(reader);
            subReaders[2] = new EncryptedContentReader(reader);
            subReaders[3] = new EncryptedHashReader(reader);
            subReaders[4] = GetSignatureReader(reader, verifySignature);
            return subReaders;
        }

        private SignatureReader GetSignatureReader(Plf reader, bool verifySignature)
        {
            return !verifySignature ? null : new SignatureReader(reader);
        }

        /// <summary>
        /// Each nested reader pairs a length header with its content section, so the stream ends
        /// exactly after that section's bytes.
        /// </summary>
        private sealed class IvReader : PlfEncoderToCryptoStream
        {
            public IvReader(Plf reader)
                : base(reader, PlfParam.EncAlgoParamLen, PlfParam.EncAlgoParam)
            {
            }
        }

        private sealed class EncryptedContentReader : PlfEncoderToCryptoStream
        {
            public EncryptedContentReader(Plf reader)
                : base(reader, PlfParam.EncContentDataLen, PlfParam.EncContentData)
            {
            }
        }

        private sealed class EncryptedHashReader : PlfEncoderToCryptoStream
        {
            public EncryptedHashReader(Plf reader)
                : base(reader, PlfParam.EncContentDataHashLen, PlfParam.EncContentDataHash)
            {
            }
        }

        private sealed class EncryptedKeyReader : PlfEncoderToCryptoStream
        {
            public EncryptedKeyReader(Plf reader)
                : base(reader, PlfParam.EncCEKLen, PlfParam.EncCEK)
            {
            }
        }
        
        private sealed class SignatureReader : PlfEncoderToCryptoStream
        {
            public SignatureReader(Plf reader)
                : base(reader, PlfParam.SGNDataLen, PlfParam.SGNData)
            {
            }
        }

        private sealed class EncryptedContentAlgoReader : PlfEncoderToCryptoStream
        {
            public EncryptedContentAlgoReader(Plf reader)
                : base(reader, PlfParam.ContentEncAlgoIdLen, PlfParam.ContentEncAlgoId)
            {
            }
        }

        private sealed class EncryptedHashAlgoReader : PlfEncoderToCryptoStream
        {
            public EncryptedHashAlgoReader(Plf reader)
                : base(reader, PlfParam.HashAlgoIdLen, PlfParam.HashAlgoId)
            {
            }
        }

        private sealed class EncryptedKeyAlgoReader : PlfEncoderToCryptoStream
        {
            public EncryptedKeyAlgoReader(Plf reader)
                : base(reader, PlfParam.CEKEncAlgoIdLen, PlfParam.CEKEncAlgoId)
            {
            }
        }

        private sealed class SignatureAlgoReader : PlfEncoderToCryptoStream
        {
            public SignatureAlgoReader(Plf reader)
                : base(reader, PlfParam.SGNAlgoIdLen, PlfParam.SGNAlgoId)
            {
            }
        }

        /// <summary>
        /// Defaults to true from the constructor. When false, the signature section is neither read
        /// nor checked.
        /// </summary>
        public bool VerifySignatureIfAvailable { get; set; }

        public override CryptoEncoding CryptoEncoding
        {
            get { return CryptoEncoding.Plf; }
        }

        public override string CryptoProviderName { get; set; }

        public CryptoParticipant Sender { get; set; }

        public override CryptoParticipant Recipient { get; set; }
    }
}
