namespace AltaZa.Crypto.Engine
{
    /// <summary>
    /// Names of crypto providers; every one resolves to the one implementation on BouncyCastle.
    /// </summary>
    public enum Provider
    {
        Xiao,
        DotNet,
        BouncyCastle
    }

    /// <summary>
    /// Direction a cipher is initialised for.
    /// </summary>
    public enum OperationMode
    {
        Encrypt,
        Decrypt
    }

    /// <summary>
    /// Symmetric algorithms; AES keys are 256-bit, DESede keys 192-bit.
    /// </summary>
    public enum SymmetricAlgorithmId
    {
        AES,
        DESede
    }

    /// <summary>
    /// Block cipher modes; CTR is used with PaddingMode.None, as in "AES/CTR/None".
    /// </summary>
    public enum SymmetricCipherMode
    {
        CBC,
        CTR
    }

    /// <summary>
    /// Asymmetric algorithms.
    /// </summary>
    public enum AsymmetricAlgorithmId
    {
        RSA
    }

    /// <summary>
    /// Asymmetric paddings; PKCS1_PADDING is PKCS#1 v1.5 encryption.
    /// </summary>
    public enum AsymmetricPaddingMode
    {
        PKCS1_PADDING
    }

    /// <summary>
    /// Message digests.
    /// </summary>
    public enum DigestId
    {
        SHA1
    }

    /// <summary>
    /// Signature algorithms.
    /// </summary>
    public enum SignatureId
    {
        SHA1withRSA
    }
}
