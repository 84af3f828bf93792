/*
 * Decryptor contract that reports whether decryption completed successfully.
 */
namespace AltaZa.Crypto.Operation
{
	internal interface IDecryptor
	{
		bool DecryptSuccessful ();
	}
}
