/*
 * Contract for encoders that encrypt a plaintext stream into a named container format.
 */
using System.IO;
using AltaZa.Crypto.Encoding;

namespace AltaZa.Crypto.BusinessLogic
{
	public interface IToCryptoEncoding
	{
		CryptoEncoding CryptoEncoding { get; }

		string CryptoProviderName { set; get; }

		void Encrypt(Stream plaintext, Stream ciphertext);
	}
}
