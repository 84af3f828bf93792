/*
 * Encrypts a stream into a PKCS#7 envelope for one sender and one recipient. RSA with PKCS#1
 * padding, a SHA1 digest and a SHA1withRSA signature are fixed, while the symmetric spec can be
 * changed and defaults to Triple DES CBC with PKCS7 padding. Encrypt first checks both
 * participants. It then builds a Pkcs7Writer whose part writers collect the IV, ciphertext,
 * wrapped key and signature, and a CryptoContainer that supplies the engines for the named
 * provider. A single-recipient encryptor is wired between the two and must run before WriteTo,
 * because the writer serializes only what the encryptor has filled in.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using AltaZa.Crypto.Encoding;
using AltaZa.Crypto.Operation;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.BusinessLogic
{
	public class ToPkcs7CryptoEncoding : IToCryptoEncoding
	{
		public CryptoEncoding CryptoEncoding { get { return CryptoEncoding.Pkcs7; } }

		public string CryptoProviderName { get; set; }

		public CryptoParticipant Sender { get; set; }

		public CryptoParticipant Recipient { get; set; }

		public SymmetricEngineSpec SymmetricEngineSpec { get; set; }

		/// <summary>
		/// A new spec is created on each read, so every Encrypt gets its own instance, and callers
		/// cannot change it the way they can change SymmetricEngineSpec.
		/// </summary>
		public AsymmetricEngineSpec AsymmetricEngineSpec { get { return new AsymmetricEngineSpec(AsymmetricAlgorithmId.RSA, AsymmetricPaddingMode.PKCS1_PADDING); } }

		public DigestId DigestAlgorithm { get { return DigestId.SHA1; } }

		public SignatureId SignatureAlgorithm { get { return SignatureId.SHA1withRSA; } }

		public ToPkcs7CryptoEncoding()
		{
			CryptoProviderName = Provider.Xiao.ToString();
			Sender = new CryptoParticipant();
			Recipient = new CryptoParticipant();
			SymmetricEngineSpec = new SymmetricEngineSpec(SymmetricAlgorithmId.DESede, SymmetricCipherMode.CBC, PaddingMode.PKCS7);
		}

		public void Encrypt(Stream input, Stream output)
		{
			ValidateCryptoParticipant();

			var writer = new Pkcs7Writer
			{
				SenderX509Cert = Sender.X509Certificate,
				RecipientX509Cert = Recipient.X509Certificate,
				EncryptionAlgorithmOid = OidRepository.GetInstance().GetByFirst(SymmetricEngineSpec.ToString())
			};

			var container = new CryptoContainer(CryptoProviderName,
												SymmetricEngineSpec.SymmetricAlgorithmId,
												SymmetricEngineSpec,
												AsymmetricEngineSpec,
												DigestAlgorithm,
												SignatureAlgorithm);

			var encryptor = new Pkcs7SingleRecipientEncryptor
			{
				IvWriter = writer.Iv,
				CiphertextWriter = writer.RandomKeyEncryptedPlaintext,
				KeyWriter = writer.PubKeyEncryptedRandomKey,
				SigWriter = writer.RandomKeyEncryptedSignatureOfPlaintextHashValue,
				SenderPteKey = Sender.PrivateKey,
				RecipientPubKey = Recipient.PublicKey,
				Plaintext = input,
				Symmetric = container.SymmetricCrypto,
				Asymmetric = container.AsymmetricCrypto,
				Digest = container.DigestCrypto,
				Signer = container.SignatureCrypto,
				SecretKeyFactory = container.SymmetricKeyFactoryCrypto
			};

			encryptor.Encrypt();
			writer.WriteTo(output);
		}

		private void ValidateCryptoParticipant()
		{
			// Runs before any writer or engine is created, so a missing certificate or key stops
			// the call before anything is written to output.
			if (Sender.X509Certificate == null || Sender.PrivateKey == null) throw new ArgumentNullException("Sender's X509 certificate & private key are required");
			if (Recipient.X509Certificate == null || Recipient.PublicKey == null) throw new ArgumentNullException("Recipient's X509 certificate & public key are required");
		}
	}
}
