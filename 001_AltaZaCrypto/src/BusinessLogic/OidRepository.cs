/*
 * Holds a fixed two-way table of algorithm names and their identifier strings, filled once in the
 * static constructor and shared by every caller. FromPlfCryptoEncoding looks names up by
 * identifier, and the two CTR entries use the name itself as the identifier.
 */
using System;
using AltaZa.Util.Collections.Generic;

namespace AltaZa.Crypto.BusinessLogic
{
    internal static class OidRepository
    {
        private static readonly BiDictionary<String, String> _instance;

        static OidRepository()
        {
            _instance = new BiDictionary<string, string>();
            _instance.Add("SHA1", "1.3.14.3.2.26");
            _instance.Add("SHA1withRSA", "1.2.840.113549.1.1.5");
            _instance.Add("RSA/None/PKCS1", "1.2.840.113549.1.1.1");
            _instance.Add("DESede/CBC/PKCS7", "1.2.840.113549.3.7");
            _instance.Add("AES/CBC/PKCS7", "2.16.840.1.101.3.4.1.42");
            _instance.Add("DESede/CTR/None", "DESede/CTR/None");
            _instance.Add("AES/CTR/None", "AES/CTR/None");
        }

        public static BiDictionary<String, String> GetInstance()
        {
            return _instance;
        }
    }
}
