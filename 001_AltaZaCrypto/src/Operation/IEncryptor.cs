/*
 * Encryptor contract in which one parameterless call performs the configured encryption.
 */
namespace AltaZa.Crypto.Operation {
	internal interface IEncryptor {
		void Encrypt ();
	}
}
