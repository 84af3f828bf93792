/*
 * Encrypts a stream into the PLF container format for one recipient, optionally signing it and
 * embedding the signer's certificate. Encrypt validates its inputs, opens the PLF writer and
 * writes the header counts. It then creates one section writer per item (IV, encrypted content,
 * encrypted hash, wrapped key and signature), each tagged with its algorithm's OID as ASCII bytes.
 * A CryptoContainer supplies engines for the configured provider, and PlfSingleRecipientEncryptor
 * writes its results through those section writers. The signer certificate is appended afterwards
 * and Finalise closes the container, so the header counts must match the sections actually
 * written.
 */
using AltaZa.Crypto.Encoding;
using AltaZa.Crypto.Engine;
using AltaZa.Crypto.Operation;
using System.IO;
using System;
using System.Security.Cryptography;

namespace AltaZa.Crypto.BusinessLogic
{
	public class ToPlfCryptoEncoding : IToCryptoEncoding
	{
		/// <summary>
		/// Sets the SGNCount header value and decides whether a signature section writer is created
		/// and whether the sender's private key is required.
		/// </summary>
		public bool IncludeSignature { get; set; }

		/// <summary>
		/// When true, Sender.X509Certificate must be set, and its raw certificate bytes are
		/// appended as a SignerCert section after encryption.
		/// </summary>
		public bool IncludeSignerCert { get; set; }

		public CryptoEncoding CryptoEncoding { get { return CryptoEncoding.Plf; } }

		public string CryptoProviderName { get; set; }

		public SymmetricEngineSpec SymmetricEngineSpec { get; set; }

		public AsymmetricEngineSpec AsymmetricEngineSpec { get; set; }

		public DigestId DigestAlgorithm { get; set; }

		public SignatureId SignatureAlgorithm { get; set; }

		public CryptoParticipant Sender { get; set; }

		public CryptoParticipant Recipient { get; set; }

		/// <summary>
		/// Defaults are AES CBC with PKCS7 padding, RSA with PKCS#1 padding, and SHA1 hashing and
		/// signing, with both the signature and the signer certificate included. All of these can
		/// be changed before Encrypt is called.
		/// </summary>
		public ToPlfCryptoEncoding()
		{
			IncludeSignature = true;
			IncludeSignerCert = true;
			CryptoProviderName = Provider.Xiao.ToString();
			SymmetricEngineSpec = new SymmetricEngineSpec(SymmetricAlgorithmId.AES, SymmetricCipherMode.CBC, PaddingMode.PKCS7);
			AsymmetricEngineSpec = new AsymmetricEngineSpec(AsymmetricAlgorithmId.RSA, AsymmetricPaddingMode.PKCS1_PADDING);
			DigestAlgorithm = DigestId.SHA1;
			SignatureAlgorithm = SignatureId.SHA1withRSA;
			Sender = new CryptoParticipant();
			Recipient = new CryptoParticipant();
		}

		/// <summary>
		/// Checks the arguments in order and throws at the first null, without naming which
		/// argument it was.
		/// </summary>
		private static void ValidateNotNull(params object[] objs)
		{
			foreach (var obj in objs)
			{
				if (null == obj) throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// Using given public key to encrypt plaintext to ciphertext
		/// </summary>
		/// <param name="input">to be encrypted stream</param>
		/// <param name="output">encrypted ciphertext stream</param>
		public void Encrypt(Stream input, Stream output)
		{
			// Validation runs before the writer is created, so a rejected call writes nothing to
			// output.
			ValidateAllNotNull(input, output);
			ValidateRequiredParamProvided();

			var plfWriter = InitMainWriter(output);
			// The encryptor depends on this fixed order: index 0 is the IV, 1 the content, 2 the
			// hash, 3 the key and 4 the signature.
			var subWriters = InitSubWriters(plfWriter);
			var container = new CryptoContainer(CryptoProviderName,
												SymmetricEngineSpec.SymmetricAlgorithmId,
												SymmetricEngineSpec,
												AsymmetricEngineSpec,
												DigestAlgorithm,
												SignatureAlgorithm);
			var encryptor = new PlfSingleRecipientEncryptor
			{
				IncludeSignature = IncludeSignature,
				IvWriter = subWriters[0],
				DataWriter = subWriters[1],
				HashWriter = subWriters[2],
				KeyWriter = subWriters[3],
				SigWriter = subWriters[4],
				SenderPteKey = Sender.PrivateKey,
				RecipientPubKey = Recipient.PublicKey,
				Plaintext = input,
				Symmetric = container.SymmetricCrypto,
				Asymmetric = container.AsymmetricCrypto,
				Digest = container.DigestCrypto,
				Signer = container.SignatureCrypto,
				SymmetricKeyFactory = container.SymmetricKeyFactoryCrypto
			};

			encryptor.Encrypt();
			// Runs after the encryptor so the certificate section follows every crypto section,
			// and Finalise must come last.
			WriteSignerCertIfNeeded(plfWriter);
			plfWriter.Finalise();
		}

		private void ValidateAllNotNull(Stream input, Stream output)
		{
			ValidateNotNull(SymmetricEngineSpec, AsymmetricEngineSpec, Recipient.PublicKey, input, output);
			if (IncludeSignature)
			{
				ValidateNotNull(Sender.PrivateKey);
			}
		}

		/// <summary>
		/// Adds specific messages on top of the null checks: a signature needs the sender's private
		/// key, and an embedded signer certificate needs the sender's certificate.
		/// </summary>
		private void ValidateRequiredParamProvided()
		{
			if (IncludeSignature)
			{
				if (Sender.PrivateKey == null)
				{
					throw new InvalidOperationException("Signature must be included but sender's private key not provided");
				}
			}
			if (IncludeSignerCert && Sender.X509Certificate == null)
			{
				throw new InvalidOperationException("Signer certificate must be included but sender's X509 certificate not provided");
			}
		}

		/// <summary>
		/// The header counts say how many sections follow: always one encrypted CEK, and one or
		/// zero signatures and signer certificates, set by the two flags.
		/// </summary>
		private Plf InitMainWriter(Stream output)
		{
			var plfWriter = Plf.GetWriter(output, PlfMagicNumber.SL);
			plfWriter.Write(PlfData.GetWriteHeaderData(PlfParam.EncCEKCount, 1));
			if (IncludeSignature)
			{
				plfWriter.Write(PlfData.GetWriteHeaderData(PlfParam.SGNCount, 1));
			}
			else
			{
				plfWriter.Write(PlfData.GetWriteHeaderData(PlfParam.SGNCount, 0));
			}
			if (IncludeSignerCert)
			{
				plfWriter.Write(PlfData.GetWriteHeaderData(PlfParam.SignerCertCount, 1));
			}
			else
			{
				plfWriter.Write(PlfData.GetWriteHeaderData(PlfParam.SignerCertCount, 0));
			}
			return plfWriter;
		}

		private PlfCryptoToEncoderStream[] InitSubWriters(Plf writer)
		{
			// Each algorithm ID is the spec's string form mapped through OidRepository and stored
			// as ASCII bytes, not as an encoded OID.
			var ivWriter = new IvWriter(writer, AlgoToOidByteArray(SymmetricEngineSpec.ToString()));
			var dataWriter = new EncryptedContentWriter(writer);
			var hashWriter = new EncryptedHashWriter(writer, AlgoToOidByteArray(DigestAlgorithm.ToString()));
			// The key algorithm parameter is written as an empty byte array.
			var keyWriter = new EncryptedKeyWriter(writer, AlgoToOidByteArray(AsymmetricEngineSpec.ToString()), new byte[0]);
			// This stays null when IncludeSignature is false, and the same flag is passed to the
			// encryptor with it.
			SignatureWriter sigWriter = null;
			if (IncludeSignature)
			{
				sigWriter = new SignatureWriter(writer, AlgoToOidByteArray(SignatureAlgorithm.ToString()));
			}
			return new PlfCryptoToEncoderStream[] { ivWriter, dataWriter, hashWriter, keyWriter, sigWriter };
		}

		private static byte[] AlgoToOidByteArray(string algorithm)
		{
			return System.Text.Encoding.ASCII.GetBytes(OidRepository.GetInstance().GetByFirst(algorithm));
		}

		private void WriteSignerCertIfNeeded(Plf writer)
		{
			if (IncludeSignerCert)
			{
				writer.Write(PlfData.GetWriteCompleteContentData(PlfParam.SignerCert,
																 Sender.X509Certificate.GetRawCertData()));
			}
		}

		/// <summary>
		/// Each nested writer fixes the metadata entries written with its section and the PlfParam
		/// tag used for its streamed data.
		/// </summary>
		private sealed class IvWriter : PlfCryptoToEncoderStream
		{
			public IvWriter(Plf writer, byte[] contentEncryptionAlgoId)
				: base(writer, new MetadataAndData[] { new MetadataAndData(PlfParam.ContentEncAlgoId, contentEncryptionAlgoId) }, PlfParam.EncAlgoParam) { }
		}

		private sealed class EncryptedContentWriter : PlfCryptoToEncoderStream
		{
			public EncryptedContentWriter(Plf writer) : base(writer, new MetadataAndData[0], PlfParam.EncContentData) { }
		}

		private sealed class EncryptedHashWriter : PlfCryptoToEncoderStream
		{
			public EncryptedHashWriter(Plf writer, byte[] hashAlgoId)
				: base(writer, new MetadataAndData[] { new MetadataAndData(PlfParam.HashAlgoId, hashAlgoId) }, PlfParam.EncContentDataHash) { }
		}

		/// <summary>
		/// Carries two metadata entries, the key algorithm OID and its parameter, with the EncCEK
		/// data.
		/// </summary>
		private sealed class EncryptedKeyWriter : PlfCryptoToEncoderStream
		{
			public EncryptedKeyWriter(Plf writer, byte[] keyAlgoId, byte[] keyAlgoParam)
				: base(writer, new MetadataAndData[] { new MetadataAndData(PlfParam.CEKEncAlgoId, keyAlgoId),
													   new MetadataAndData(PlfParam.CEKEncAlgoParam, keyAlgoParam) },
					   PlfParam.EncCEK)
			{
			}
		}

		/// <summary>
		/// The hashAlgoId argument receives the signature algorithm OID, which is recorded under
		/// SGNAlgoId.
		/// </summary>
		private sealed class SignatureWriter : PlfCryptoToEncoderStream
		{
			public SignatureWriter(Plf writer, byte[] hashAlgoId)
				: base(writer, new MetadataAndData[] { new MetadataAndData(PlfParam.SGNAlgoId, hashAlgoId) },
					   PlfParam.SGNData)
			{
			}
		}
	}
}
