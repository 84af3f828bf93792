using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace AltaZa.Crypto.Engine
{
    /// <summary>
    /// Loads an X.509 certificate, DER or PEM.
    /// </summary>
    public class X509Crypto
    {
        private X509Crypto()
        {
        }

        /// <summary>
        /// A loader; every provider name gives the BouncyCastle one.
        /// </summary>
        public static X509Crypto GetInstance(string provider)
        {
            return new X509Crypto();
        }

        /// <summary>
        /// Reads the certificate from x509Cert.
        /// </summary>
        public void Load(Stream x509Cert)
        {
            Org.BouncyCastle.X509.X509Certificate cert = new X509CertificateParser().ReadCertificate(x509Cert);
            X509Certificate = new X509Certificate(cert.GetEncoded());
            PublicKey = new AsymmetricKey(cert.GetPublicKey());
        }

        /// <summary>
        /// The loaded certificate.
        /// </summary>
        public X509Certificate X509Certificate { get; private set; }

        /// <summary>
        /// The certificate's public key.
        /// </summary>
        public IPubKey PublicKey { get; private set; }
    }

    /// <summary>
    /// Loads the first key entry of a PKCS#12 file.
    /// </summary>
    public class Pkcs12Crypto
    {
        private Pkcs12Crypto()
        {
        }

        /// <summary>
        /// A loader; every provider name gives the BouncyCastle one.
        /// </summary>
        public static Pkcs12Crypto GetInstance(string provider)
        {
            return new Pkcs12Crypto();
        }

        /// <summary>
        /// Reads pfx with password; a wrong password fails the store's MAC check.
        /// </summary>
        public void Load(Stream pfx, string password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.Load(pfx, password.ToCharArray());
            string alias = store.Aliases.First(store.IsKeyEntry);
            Org.BouncyCastle.X509.X509Certificate cert = store.GetCertificate(alias).Certificate;
            X509Certificate = new X509Certificate(cert.GetEncoded());
            PublicKey = new AsymmetricKey(cert.GetPublicKey());
            PrivateKey = new AsymmetricKey(store.GetKey(alias).Key);
        }

        /// <summary>
        /// The certificate of the key entry.
        /// </summary>
        public X509Certificate X509Certificate { get; private set; }

        /// <summary>
        /// The certificate's public key.
        /// </summary>
        public IPubKey PublicKey { get; private set; }

        /// <summary>
        /// The private key of the key entry.
        /// </summary>
        public IPteKey PrivateKey { get; private set; }
    }

    /// <summary>
    /// Generates asymmetric key pairs.
    /// </summary>
    public class AsymmetricKeyFactoryCrypto
    {
        private readonly AsymmetricAlgorithmId _algorithm;

        private AsymmetricKeyFactoryCrypto(AsymmetricAlgorithmId algorithm)
        {
            _algorithm = algorithm;
        }

        /// <summary>
        /// A generator for the algorithm; every provider gives the BouncyCastle one.
        /// </summary>
        public static AsymmetricKeyFactoryCrypto GetInstance(AsymmetricAlgorithmId algorithm, Provider provider)
        {
            return new AsymmetricKeyFactoryCrypto(algorithm);
        }

        /// <summary>
        /// A new key pair of the given size.
        /// </summary>
        public KeyPair GenerateKeyPair(int keySizeInBits)
        {
            IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator(_algorithm.ToString());
            generator.Init(new KeyGenerationParameters(new SecureRandom(), keySizeInBits));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            return new KeyPair(new AsymmetricKey(pair.Public), new AsymmetricKey(pair.Private));
        }
    }

    /// <summary>
    /// Generates X.509 v3 certificates.
    /// </summary>
    public class X509GeneratorCrypto
    {
        private readonly X509V3CertificateGenerator _generator = new X509V3CertificateGenerator();
        private SignatureId _signatureAlgorithm;

        private X509GeneratorCrypto()
        {
        }

        /// <summary>
        /// A generator; every provider gives the BouncyCastle one.
        /// </summary>
        public static X509GeneratorCrypto GetInstance(Provider provider)
        {
            return new X509GeneratorCrypto();
        }

        /// <summary>
        /// Sets the certificate's fields; serial is unsigned big-endian, issuer and subject are
        /// names such as "CN=x"; isCa adds a critical BasicConstraints(CA).
        /// </summary>
        public void Init(string issuer, byte[] serial, DateTime notBefore, DateTime notAfter, string subject, IPubKey pubKey, SignatureId signatureAlgorithm, bool isCa)
        {
            _generator.SetIssuerDN(new X509Name(issuer));
            _generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1, serial));
            _generator.SetNotBefore(notBefore);
            _generator.SetNotAfter(notAfter);
            _generator.SetSubjectDN(new X509Name(subject));
            _generator.SetPublicKey(AsymmetricKey.Of(pubKey));
            if (isCa)
            {
                _generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            }
            _signatureAlgorithm = signatureAlgorithm;
        }

        /// <summary>
        /// The certificate, signed with signerKey.
        /// </summary>
        public X509Certificate Generate(IPteKey signerKey)
        {
            return new X509Certificate(_generator.Generate(new Asn1SignatureFactory(_signatureAlgorithm.ToString(), AsymmetricKey.Of(signerKey))).GetEncoded());
        }
    }

    /// <summary>
    /// Writes a PKCS#12 file with one key entry.
    /// </summary>
    public class Pkcs12GeneratorCrypto
    {
        private string _alias;
        private AsymmetricKeyParameter _key;
        private X509Certificate[] _chain;

        private Pkcs12GeneratorCrypto()
        {
        }

        /// <summary>
        /// A generator; every provider gives the BouncyCastle one.
        /// </summary>
        public static Pkcs12GeneratorCrypto GetInstance(Provider provider)
        {
            return new Pkcs12GeneratorCrypto();
        }

        /// <summary>
        /// Sets the entry's alias, private key and certificate chain.
        /// </summary>
        public void Init(string alias, IPteKey pteKey, X509Certificate[] chain)
        {
            _alias = alias;
            _key = AsymmetricKey.Of(pteKey);
            _chain = chain;
        }

        /// <summary>
        /// Writes the PKCS#12 file, protected by password, to output.
        /// </summary>
        public void Generate(string password, Stream output)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            X509CertificateParser parser = new X509CertificateParser();
            store.SetKeyEntry(_alias, new AsymmetricKeyEntry(_key),
                _chain.Select(c => new X509CertificateEntry(parser.ReadCertificate(c.GetRawCertData()))).ToArray());
            store.Save(output, password.ToCharArray(), new SecureRandom());
        }
    }
}
