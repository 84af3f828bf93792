/*
 * Declares the public choice between PKCS#7 and PLF encodings, and an internal byte-order enum.
 */
using System.Text;

namespace AltaZa.Crypto.Encoding
{
    #region public enums
    
    public enum CryptoEncoding
    {
        Pkcs7,
        Plf
    }
    #endregion public enums
    #region internal enums

    enum Endian
    {
        Big,
        Little
    }
    #endregion internal enums
}
