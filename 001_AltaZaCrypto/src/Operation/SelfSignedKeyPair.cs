/*
 * Generates a key pair, a certificate signed with that pair's own private key, and a PKCS12 store
 * that holds both. Generate uses whatever the three Init methods stored, so any setting never set
 * keeps its default: null strings, default dates, key size 0. Generate creates the keys, then
 * builds and signs the certificate. It writes the PKCS12 to one stream and the certificate's raw
 * bytes to the other.
 */
using System;
using System.IO;
using AltaZa.Crypto.Engine;

namespace AltaZa.Crypto.Operation
{
    /// <summary>
    /// Generates PKCS12 with self signed X509 certificate
    /// </summary>
    public class SelfSignedKeyPair
    {
        private AsymmetricAlgorithmId _keyAlgorithm;
        private Provider _provider;
        private int _keySizeInBits;
        private string _issuer;
        private byte[] _serial;
        private DateTime _notBefore;
        private DateTime _notAfter;
        private string _subject;
        private SignatureId _signatureAlgo;
        private bool _isCa;//whether the key pair belongs to a certificate authority
        private string _aliase;
        private string _password;

        public SelfSignedKeyPair() { }

        public void InitCrypto(AsymmetricAlgorithmId keyAlgorithm, Provider provider, int keySizeInBits)
        {
            _keyAlgorithm = keyAlgorithm;
            _provider = provider;
            _keySizeInBits = keySizeInBits;
        }

        public void InitX509(string issuer, byte[] serial, DateTime start, DateTime end, string subject, SignatureId signatureAlgo, bool isCa)
        {
            _issuer = issuer;
            _serial = serial;
            _notBefore = start;
            _notAfter = end;
            _subject = subject;
            _signatureAlgo = signatureAlgo;
            _isCa = isCa;
        }

        public void InitPkcs12(string aliase, string password)
        {
            _aliase = aliase;
            _password = password;
        }

        /// <summary>
        /// Neither output stream is flushed or closed, and the PKCS12 is written before the
        /// certificate.
        /// </summary>
        public void Generate(Stream pubKeyX509cert, Stream pkcs12PteKey)
        {
            //KeyPair
            KeyPair keyPair = GenerateKeyPair();

            //X509 with self signature
            System.Security.Cryptography.X509Certificates.X509Certificate x509Certificate = GenerateX509(keyPair);
            
            //PKCS12 with X509 and Pkcs8 pte key
            GeneratePkcs12(keyPair.PteKey, x509Certificate, pkcs12PteKey);

            //pubkey in x509 cert
            byte[] rawCert = x509Certificate.GetRawCertData();
            // GetRawCertData returns the DER encoding, so this stream receives the bare
            // certificate bytes.
            pubKeyX509cert.Write(rawCert, 0, rawCert.Length);  //The pub key is at pubKeyX509cert
        }

        private KeyPair GenerateKeyPair()
        {
            return AsymmetricKeyFactoryCrypto.GetInstance(_keyAlgorithm, _provider).GenerateKeyPair(_keySizeInBits);
        }

        private System.Security.Cryptography.X509Certificates.X509Certificate GenerateX509(KeyPair keyPair)
        {
            X509GeneratorCrypto x509Gen = X509GeneratorCrypto.GetInstance(_provider);
            // The issuer is passed exactly as given; the certificate is self-signed in the sense
            // that the new private key signs it.
            x509Gen.Init(_issuer, _serial, _notBefore, _notAfter, _subject, keyPair.PubKey, _signatureAlgo, _isCa);

            return x509Gen.Generate(keyPair.PteKey);
        }

        private void GeneratePkcs12(IPteKey pteKey, System.Security.Cryptography.X509Certificates.X509Certificate cert, Stream outStream)
        {
            Pkcs12GeneratorCrypto pkcs12Gen = Pkcs12GeneratorCrypto.GetInstance(_provider);
            // The store's chain holds only the one new certificate, under the given alias.
            pkcs12Gen.Init(_aliase, pteKey, new System.Security.Cryptography.X509Certificates.X509Certificate[] { cert });
            pkcs12Gen.Generate(_password, outStream);
        }
    }
}
