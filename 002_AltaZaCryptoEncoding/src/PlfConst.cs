/*
 * Enumerations for the Plf format: its magic number, its version, synchronous or asynchronous
 * mode, and numeric identifiers for each encoded field.
 */
namespace AltaZa.Crypto.Encoding
{
    public enum PlfMagicNumber
    {
        SL
    };

    public enum PlfParam
    {
        /// <summary>
        /// Counts of repeated items start at 100.
        /// </summary>
        EncCEKCount = 100,
        SGNCount,
        SignerCertCount,

        /// <summary>
        /// Length identifiers start at 200 and follow the same order as the value identifiers at
        /// 300, so a value's id minus 100 gives its length's id: EncCEK is 307 and EncCEKLen is
        /// 207.
        /// </summary>
        ContentEncAlgoIdLen = 200,
        EncAlgoParamLen,
        EncContentDataLen,
        HashAlgoIdLen,
        EncContentDataHashLen,
        CEKEncAlgoIdLen,
        CEKEncAlgoParamLen,
        EncCEKLen,
        SGNAlgoIdLen,
        SGNDataLen,
        SignerCertDataLen,

        ContentEncAlgoId = 300,
        EncAlgoParam,
        EncContentData,
        HashAlgoId,
        EncContentDataHash,
        CEKEncAlgoId,
        CEKEncAlgoParam,
        EncCEK,
        SGNAlgoId,
        SGNData,
        SignerCert
    };

    public enum PlfVer
    {
        OnePtZero
    };

    public enum PlfMode
    {
        Synchronous,
        Asynchronous
    }
}
