/*
 * Builds a SignedAndEnvelopedData message with one recipient, one certificate and one signer, then
 * BER-encodes it into the given stream. The caller sets EncryptionAlgorithmOid, SenderX509Cert and
 * RecipientX509Cert. The four Stream properties hand out the streams of Asn1StreamedBytes
 * placeholders, and WriteTo encodes those streams as element contents. The order of the inner
 * sequence (version, recipientInfos, digest algorithms, encryptedContentInfo, certificates,
 * signerInfos) gives the paths 0/1/0/0 to 0/1/0/5 that Pkcs7Reader looks for.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Asn1;

namespace AltaZa.Crypto.Encoding
{
    public sealed class Pkcs7Writer
    {
        #region constructors

        public Pkcs7Writer()
        {
            // The placeholders use universal tag 4 (OCTET STRING), except the encrypted content,
            // which is context-specific tag 0 inside EncryptedContentInfo.
            Asn1PubKeyEncryptedRandomKey = new Asn1StreamedBytes(Asn1Class.Universal, 4);
                // UNIVERSAL OctetString
            Asn1Iv = new Asn1StreamedBytes(Asn1Class.Universal, 4, 127); // UNIVERSAL OctetString
            Asn1RandomKeyEncryptedPlaintext = new Asn1StreamedBytes(Asn1Class.ContextSpecific, 0);
                // CONTEXT_SPECIFIC PrimitiveEncodingForm
            Asn1RandomKeyEncryptedSignatureOfPlaintextHashValue = new Asn1StreamedBytes(Asn1Class.Universal, 4);
                // UNIVERSAL OctetString
        }

        #endregion construtors

        #region public methods

        public void WriteTo(Stream ciphertext)
        {
            // Version 1 is followed by the five sections; the reader finds the encrypted content
            // at 0/1/0/3 and the signatures at 0/1/0/5.
            Asn1Element[] encoding = Asn1Builder.Sequence(Pkcs7Oid.SignedAndEnvelopedData,
                                                     Asn1Builder.CustomConstructed(160,
                                                                                   Asn1Builder.Sequence(
                                                                                                        new
                                                                                                            Asn1Integer
                                                                                                            (1),
                                                                                                        ToRecipientInfos
                                                                                                            (),
                                                                                                        ToDigestAlgorithmIdentifiers
                                                                                                            (),
                                                                                                        ToEncryptedContentInfo
                                                                                                            (),
                                                                                                        ToSenderX509Cert
                                                                                                            (),
                                                                                                        ToSignerInfos
                                                                                                            ()))).
                ToArray();
            // Encodes straight into ciphertext, which receives the whole message.
            new BerEncoder().Encode(ciphertext, encoding);
        }

        #endregion public methods

        #region private methods

        private Asn1Builder ToRecipientInfos()
        {
            return Asn1Builder.Set(Asn1Builder.Sequence(new Asn1Integer(0),
                                                        Pkcs7Util.ToIssuerAndSerialNo(RecipientX509Cert),
                                                        Asn1Builder.Sequence(Pkcs7Oid.RsaEncryption, new Asn1Null()),
                                                        Asn1PubKeyEncryptedRandomKey));
        }

        private Asn1Builder ToDigestAlgorithmIdentifiers()
        {
            // Only SHA-1 is declared as a digest algorithm.
            return Asn1Builder.Set(Asn1Builder.Sequence(Pkcs7Oid.Sha1, new Asn1Null()));
        }

        private Asn1Builder ToEncryptedContentInfo()
        {
            // Data content type, then the algorithm identifier built from EncryptionAlgorithmOid
            // with the IV as its parameter, then the encrypted content placeholder.
            return Asn1Builder.Sequence(Pkcs7Oid.Data,
                                        Asn1Builder.Sequence(
                                                             new Asn1Oid(new Oid(EncryptionAlgorithmOid)),
                                                             Asn1Iv),
                                        Asn1RandomKeyEncryptedPlaintext);
        }

        private Asn1Builder ToSenderX509Cert()
        {
            // The sender certificate's raw bytes are inserted as they are, so the certificates
            // field holds exactly one certificate.
            return Asn1Builder.CustomConstructed(160, new Asn1Raw(SenderX509Cert.GetRawCertData()));
        }

        private Asn1Builder ToSignerInfos()
        {
            return Asn1Builder.Set(Asn1Builder.Sequence(new Asn1Integer(1),
                                                        Pkcs7Util.ToIssuerAndSerialNo(SenderX509Cert),
                                                        Asn1Builder.Sequence(Pkcs7Oid.Sha1, new Asn1Null()),
                                                        Asn1Builder.Sequence(Pkcs7Oid.RsaEncryption, new Asn1Null()),
                                                        Asn1RandomKeyEncryptedSignatureOfPlaintextHashValue));
        }

        #endregion private methods

        #region public properties

        public string EncryptionAlgorithmOid { get; set; }

        public X509Certificate SenderX509Cert { get; set; }

        public X509Certificate RecipientX509Cert { get; set; }

        /// <summary>
        /// Streams of the placeholders; whatever the caller puts in them becomes the element
        /// content when WriteTo runs.
        /// </summary>
        public Stream Iv
        {
            get { return Asn1Iv.Stream; }
        }

        public Stream PubKeyEncryptedRandomKey
        {
            get { return Asn1PubKeyEncryptedRandomKey.Stream; }
        }

        public Stream RandomKeyEncryptedPlaintext
        {
            get { return Asn1RandomKeyEncryptedPlaintext.Stream; }
        }

        public Stream RandomKeyEncryptedSignatureOfPlaintextHashValue
        {
            get { return Asn1RandomKeyEncryptedSignatureOfPlaintextHashValue.Stream; }
        }
        #endregion public properties

        #region private properties

        private Asn1StreamedBytes Asn1Iv { get; set; }

        private Asn1StreamedBytes Asn1PubKeyEncryptedRandomKey { get; set; }

        private Asn1StreamedBytes Asn1RandomKeyEncryptedPlaintext { get; set; }

        private Asn1StreamedBytes Asn1RandomKeyEncryptedSignatureOfPlaintextHashValue { get; set; }
        #endregion private properties
    }
}
