/*
 * Reads a PKCS#7 SignedAndEnvelopedData message by running a BerDecoder over the whole ciphertext
 * once per wanted section. Each pass has its own listener, which picks elements by their path,
 * such as "0/1/0/3/2" for the encrypted content. Load makes four passes in a fixed order:
 * recipient key, encrypted content info, certificates, then signer infos. The last two share one
 * list, so certificates must be gathered before signatures can be tied to them by issuer and
 * serial number. Each listener keeps any decode exception and rethrows it, or reports a missing
 * value, from ThrowExceptionIfErrorOccurred.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Asn1;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
    // http://www.ietf.org/rfc/rfc2315.txt
    public sealed class Pkcs7Reader
    {
        #region constructor

        /// <summary>
        /// ToX509Cert turns a BER-encoded certificate stream into an X509Certificate; only
        /// RetrieveAllSenderX509Cert calls it.
        /// </summary>
        public Pkcs7Reader(ToX509Cert toX509Cert)
        {
            this.ToX509Cert = toX509Cert;
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// True only when the element at path 0/0 is the SignedAndEnvelopedData OID; false, never
        /// an exception, for anything else.
        /// </summary>
        public static bool IsPkcs7Encoding(Stream ciphertext)
        {
            // Any failure while decoding, such as a non-seekable or malformed stream, gives false.
            try
            {
                // The listener stops at the first element with path 0/0, the content-type OID just
                // inside the outer sequence.
                RetrieveTopLevelOid listener = new RetrieveTopLevelOid();
                Decode(ciphertext, listener, listener.DoneSignal);
                // OIDs are compared by string form; a non-OID element at 0/0, or no such element
                // at all (Element stays null), fails the check.
                return listener.Element is Asn1Oid &&
                       listener.Element.ToString() == Pkcs7Oid.SignedAndEnvelopedData.ToString();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the key encrypted for SpecifiedRecipientX509Cert, the content algorithm, IV and
        /// encrypted content, and each sender certificate with its signature, one decoding pass
        /// each. The streams set here do not depend on ciphertext.
        /// </summary>
        public void Load(Stream ciphertext)
        {
            // Filled by the certificate pass and then given signatures by the signer pass; both
            // lambdas capture this same list.
            List<X509CertAndSignature> certAndSignatures = new List<X509CertAndSignature>();
            // The signer pass must come after the certificate pass, because its listener stops at
            // once when the list is still empty.
            ExecuteMethods(
                () =>
                {
                    // SpecifiedRecipientX509Cert must be set before Load; its issuer and serial
                    // number are encoded in the listener's constructor.
                    RetrieveTargetedValueFromRecipientInfosSection recipient =
                        new RetrieveTargetedValueFromRecipientInfosSection(SpecifiedRecipientX509Cert);
                    Decode(ciphertext, recipient, recipient.DoneSignal);
                    recipient.ThrowExceptionIfErrorOccurred();
                    PubKeyEncryptedRandomKey = recipient.PubKeyEncryptedRandomKey;
                },
                () =>
                {
                    RetrieveTargetedValueFromEncryptedContentInfoSection content =
                        new RetrieveTargetedValueFromEncryptedContentInfoSection();
                    Decode(ciphertext, content, content.DoneSignal);
                    content.ThrowExceptionIfErrorOccurred();
                    // Properties are assigned only after the check passes, so a failing pass
                    // leaves them with their earlier values.
                    EncryptionAlgorithmOid = content.EncryptionAlgorithmOid;
                    Iv = content.Iv;
                    RandomKeyEncryptedPlaintext = content.RandomKeyEncryptedPlaintext;
                },
                () =>
                {
                    RetrieveTargetedValueFromSignerCertInfosSection certs =
                        new RetrieveTargetedValueFromSignerCertInfosSection(certAndSignatures);
                    Decode(ciphertext, certs, certs.DoneSignal);
                    certs.ThrowExceptionIfErrorOccurred();
                },
                () =>
                {
                    RetrieveTargetedValueFromSignerInfosSection signers =
                        new RetrieveTargetedValueFromSignerInfosSection(certAndSignatures);
                    Decode(ciphertext, signers, signers.DoneSignal);
                    signers.ThrowExceptionIfErrorOccurred();
                    // Built last, once every certificate is known to have a signature.
                    RetrievedSenderX509CertAndCorrespondingSignature =
                        ToSenderX509CertAndCorrespondingSignature(certAndSignatures);
                });
        }

        /// <summary>
        /// Each certificate of the certificates set, in order, made by the ToX509Cert hook.
        /// </summary>
        public IEnumerable<X509Certificate> RetrieveAllSenderX509Cert(Stream ciphertext)
        {
            List<X509CertAndSignature> certAndSignatures = new List<X509CertAndSignature>();
            // Runs only the certificate pass, so no recipient certificate is needed here.
            RetrieveTargetedValueFromSignerCertInfosSection certs =
                new RetrieveTargetedValueFromSignerCertInfosSection(certAndSignatures);
            Decode(ciphertext, certs, certs.DoneSignal);
            certs.ThrowExceptionIfErrorOccurred();

            BerEncoder encoder = new BerEncoder();
            // Each certificate's collected elements are re-encoded to bytes and handed to the
            // ToX509Cert hook in a MemoryStream; ToList calls the hook for every certificate
            // before returning.
            return certAndSignatures.Select(c => ToX509Cert(new MemoryStream(encoder.Encode(c.X509Cert.ToArray()))))
                .ToList();
        }

        #endregion public methods

        #region public properties

        /// <summary>
        /// Set by Load from the algorithm parameters in the encrypted content info.
        /// </summary>
        public Stream Iv { get; private set; }

        public string EncryptionAlgorithmOid { get; private set; }

        public Stream PubKeyEncryptedRandomKey { get; private set; }

        public Stream RandomKeyEncryptedPlaintext { get; private set; }

        /// <summary>
        /// One entry per certificate in the certificates field, in the order the certificates
        /// appear.
        /// </summary>
        public IEnumerable<SenderX509CertAndSignature> RetrievedSenderX509CertAndCorrespondingSignature { get; private set; }

        /// <summary>
        /// Selects which recipientInfo's encrypted key Load reads; matched by issuer and serial
        /// number.
        /// </summary>
        public X509Certificate SpecifiedRecipientX509Cert { get; set; }

        #endregion public properties

        #region private properties

        private ToX509Cert ToX509Cert { get; set; }

        #endregion private properties

        #region helper functions

        /// <summary>
        /// One decoding pass over the whole of ciphertext; the decoder calls the listener on this
        /// thread, so the listener is done when Decode returns.
        /// </summary>
        private static void Decode(Stream ciphertext, IAsn1DecodeListener listener, AutoResetEvent doneSignal)
        {
            // Every pass starts at the beginning, so ciphertext must be seekable and is decoded
            // once per pass.
            ciphertext.Seek(0, SeekOrigin.Begin);
            new BerDecoder().Decode(ciphertext, listener);
            // Blocks until the listener sets its signal, so each listener must set DoneSignal on
            // every way decoding can end.
            doneSignal.WaitOne();
        }

        /// <summary>
        /// Runs the actions in the given order on the calling thread.
        /// </summary>
        private static void ExecuteMethods(params Action[] throwExceptionMethods)
        {
            foreach (Action a in throwExceptionMethods)
            {
                a(); // for each method, execute in sequence any exception thrown by each method will terminate the 
                // sequence and the exception will be thrown
            }
        }

        /// <summary>
        /// Re-encodes each certificate's elements into a fresh MemoryStream and wraps its signature
        /// bytes; the signer pass has already checked that every Signature is set, so none is null
        /// here.
        /// </summary>
        private IEnumerable<SenderX509CertAndSignature> ToSenderX509CertAndCorrespondingSignature(List<X509CertAndSignature
                                                                                                              >
                                                                                               certAndSignatures)
        {
            List<SenderX509CertAndSignature> output = new List<SenderX509CertAndSignature>();
            BerEncoder berEncoder = new BerEncoder();

            MemoryStream stream;
            foreach (X509CertAndSignature certAndSignature in certAndSignatures)
            {
                stream = new MemoryStream();
                berEncoder.Encode(stream, certAndSignature.X509Cert.ToArray());
                // seek the stream back to the beginning so that its ready for use
                stream.Seek(0, SeekOrigin.Begin);
                output.Add(new SenderX509CertAndSignature
                           {
                               X509Cert = stream,
                               Signature = new MemoryStream(certAndSignature.Signature)
                           });
            }
            return output;
        }

        /// <summary>
        /// Asn1StreamedBytes elements hand back their own Stream, octet strings and custom
        /// primitives have their byte[] Value wrapped in a new MemoryStream, and any other element
        /// type throws.
        /// </summary>
        private static Stream ToStream(Asn1Element e)
        {
            if (e is Asn1StreamedBytes) // examples: envelopedData nodes
                return (e as Asn1StreamedBytes).Stream;
            if (e is Asn1OctetString || e is Asn1CustomPrimitive)
                // examples: iv, pub key encrypted random key, rand key encrypted signature
                return new MemoryStream((byte[]) e.Value);
            throw new Exception("Programming error");
        }

        #endregion helper functions

        #region private classes

        #region internal types

        /// <summary>
        /// One certificate from the certificates field: its decoded elements in decode order, plus
        /// the issuer-and-serial encoding and the signature that the signer pass adds.
        /// </summary>
        private sealed class X509CertAndSignature
        {
            public X509CertAndSignature()
            {
                X509Cert = new List<Asn1Element>();
            }

            public List<Asn1Element> X509Cert { get; set; }

            /// <summary>
            /// Filled by the signer pass and compared byte for byte with each signerInfo's
            /// issuerAndSerialNumber.
            /// </summary>
            public byte[] EncodedIssuerAndSerialNo { get; set; }

            public byte[] Signature { get; set; }
        }

        #endregion internal types

        #region helper classes

        /// <summary>
        /// Catches only the content-type OID; the exception and no-element callbacks just release
        /// the waiting thread and leave Element null.
        /// </summary>
        private class RetrieveTopLevelOid : IAsn1DecodeListener
        {
            public RetrieveTopLevelOid()
            {
                DoneSignal = new AutoResetEvent(false);
            }

            public Asn1Element Element { get; private set; }

            public AutoResetEvent DoneSignal { get; private set; }

            public bool OnElement(Asn1Element element)
            {
                // Any other path lets decoding go on; returning false after a match asks the
                // decoder to stop.
                if (!element.MatchPath("0/0")) return true;
                Element = element;
                DoneSignal.Set();
                return false;
            }

            public void OnException(Exception e)
            {
                DoneSignal.Set();
            }

            public void OnNoElement()
            {
                DoneSignal.Set();
            }
        }

        /// <summary>
        /// Walks the recipientInfos set under 0/1/0/1/, keeping the issuerAndSerialNumber elements
        /// of the current recipient; when that recipient's encryptedKey arrives it re-encodes them
        /// and compares the bytes with the target certificate's encoding.
        /// </summary>
        private class RetrieveTargetedValueFromRecipientInfosSection : IAsn1DecodeListener
        {
            public RetrieveTargetedValueFromRecipientInfosSection(X509Certificate cert2Match)
            {
                DoneSignal = new AutoResetEvent(false);

                Encoder = new BerEncoder();
                // Encoded once, so every recipient is compared against the same bytes.
                EncodedIssuerAndSerialNo = Encoder.Encode(Pkcs7Util.ToIssuerAndSerialNo(cert2Match));

                IssuerAndSerialNoToMatchAgainst = new List<Asn1Element>();
                Exception = null;
                PubKeyEncryptedRandomKey = null;
            }

            public AutoResetEvent DoneSignal { get; private set; }

            private BerEncoder Encoder { get; set; }

            private byte[] EncodedIssuerAndSerialNo { get; set; }

            private List<Asn1Element> IssuerAndSerialNoToMatchAgainst { get; set; }

            private Exception Exception { get; set; }

            public Stream PubKeyEncryptedRandomKey { get; private set; }

            public bool OnElement(Asn1Element element)
            {
                // After a match, later elements are ignored, though decoding goes on.
                if (PubKeyEncryptedRandomKey != null) return true;

                if (IsPartOfRecipientInfo(element))
                {
                    // Example: in path 0/1/0/1/2/1/..., index 4 (2) is the third recipient and
                    // index 5 (1) is its issuerAndSerialNumber field.
                    if (IsPartOfRecipientIssuerAndSerialNumber(element)) IssuerAndSerialNoToMatchAgainst.Add(element);

                    if (IsPublicKeyEncryptedRandomKey(element))
                    {
                        byte[] candidateEncodedIssuerAndSerialNo = Encoder.Encode(IssuerAndSerialNoToMatchAgainst.
                                                                                      ToArray());
                        if (candidateEncodedIssuerAndSerialNo.SequenceEqual(EncodedIssuerAndSerialNo))
                        {
                            PubKeyEncryptedRandomKey =
                                ToStream(element); // this is where the stream is actually assigned
                            DoneSignal.Set();
                            return true;
                        }
                        // No match: this recipient's elements are dropped so the next recipient
                        // starts with an empty list.
                        IssuerAndSerialNoToMatchAgainst.Clear();
                    }
                }

                return true;
            }

            private static bool IsPartOfRecipientInfo(Asn1Element e)
            {
                return e.GetPathAsString().
                    StartsWith("0/1/0/1/");
                    // sequence.set.sequence.sequence
                    // version.issuerAndSerialNumber.keyEncryptionAlgorithm.encryptedKey
            }

            private static bool IsPartOfRecipientIssuerAndSerialNumber(Asn1Element e)
            {
                // Depth is checked first, so index 5 of the path is read only for deep enough
                // elements.
                return e.depth >= 5 && e.GetPath()[5] == 1;
                // 5 depth count starts at 1, 0 is top level, so depth 5 is sequence.set.sequence.sequence.x
                // recipientInfos.issuerAndSerialNumber
            }

            private static bool IsPublicKeyEncryptedRandomKey(Asn1Element e)
            {
                // The * matches any recipient index, e.g. 0/1/0/1/0/3 for the first recipient's
                // encryptedKey.
                return e.MatchPath("0/1/0/1/*/3");
                // sequence.set.sequence.sequence.encryptedKey
                // version.issuerAndSerialNumber.keyEncryptionAlgorithm.encryptedKey
            }

            public void OnException(Exception e)
            {
                Exception = e;
                DoneSignal.Set();
            }

            public void OnNoElement()
            {
                DoneSignal.Set();
            }

            public void ThrowExceptionIfErrorOccurred()
            {
                // A decode error takes precedence; no match among all recipients gives the
                // not-found error.
                if (Exception != null) throw Exception; // rethrow exception

                if (PubKeyEncryptedRandomKey == null)
                    throw new Exception("No matching recipient X509 issuer and serial no found");
            }
        }

        /// <summary>
        /// Reads the EncryptedContentInfo at 0/1/0/3: index 1 is the algorithm identifier, with its
        /// OID at /1/0 and the IV at /1/1, and index 2 is the encrypted content.
        /// </summary>
        private class RetrieveTargetedValueFromEncryptedContentInfoSection : IAsn1DecodeListener
        {
            public RetrieveTargetedValueFromEncryptedContentInfoSection()
            {
                DoneSignal = new AutoResetEvent(false);
                Exception = null;
                Iv = null;
                RandomKeyEncryptedPlaintext = null;
            }

            public string EncryptionAlgorithmOid { get; private set; }

            public AutoResetEvent DoneSignal { get; private set; }

            private Exception Exception { get; set; }

            public Stream Iv { get; private set; }

            public Stream RandomKeyEncryptedPlaintext { get; private set; }

            public bool OnElement(Asn1Element element)
            {
                if (!string.IsNullOrEmpty(EncryptionAlgorithmOid) && Iv != null && RandomKeyEncryptedPlaintext != null)
                    return true; // once all wanted data are assigned; stop processing

                switch (element.GetPathAsString())
                {
                    case "0/1/0/3/1/0":
                        // Stored as the OID's string form, which Load copies into
                        // EncryptionAlgorithmOid.
                        EncryptionAlgorithmOid = element.ToString();
                        break;
                    case "0/1/0/3/1/1":
                        Iv = ToStream(element); // this is where the stream is actually assigned
                        break;
                    case "0/1/0/3/2":
                        RandomKeyEncryptedPlaintext = ToStream(element); // this is where the stream is actually assigned
                        break;
                    default:
                        break;
                }

                // The signal needs only IV and content; a missing OID is still reported by
                // ThrowExceptionIfErrorOccurred.
                if (Iv != null && RandomKeyEncryptedPlaintext != null)
                    DoneSignal.Set();
                return true;
            }

            public void OnException(Exception e)
            {
                Exception = e;
                DoneSignal.Set();
            }

            public void OnNoElement()
            {
                DoneSignal.Set();
            }

            public void ThrowExceptionIfErrorOccurred()
            {
                if (Exception != null) throw Exception; // rethrow exception

                if (string.IsNullOrEmpty(EncryptionAlgorithmOid) || Iv == null || RandomKeyEncryptedPlaintext == null)
                    throw new Exception("Required value found in Encrypted Content Info not found");
            }
        }

        /// <summary>
        /// Groups every element under the certificates field (0/1/0/4/) by the certificate index at
        /// path position 4, so one entry holds all elements of one certificate.
        /// </summary>
        private class RetrieveTargetedValueFromSignerCertInfosSection : IAsn1DecodeListener
        {
            public RetrieveTargetedValueFromSignerCertInfosSection(List<X509CertAndSignature> certAndSignatureList)
            {
                CertAndSignatureList = certAndSignatureList;
                DoneSignal = new AutoResetEvent(false);
                Exception = null;
            }

            public AutoResetEvent DoneSignal { get; private set; }

            private List<X509CertAndSignature> CertAndSignatureList { get; set; }

            private Exception Exception { get; set; }

            public bool OnElement(Asn1Element element)
            {
                if (element.GetPathAsString().StartsWith("0/1/0/4/"))
                {
                    int certListIndex = element.GetPath()[4];
                        // 4 depth count starts at 1, 0 is top level, so depth 4 is sequence.set.sequence.

                    if (CertAndSignatureList.Count - 1 < certListIndex)
                    {
                        // An entry is appended only when the index is past the end, so indices
                        // must arrive as 0, 1, 2 in order; with count 0 and index 0, the check is
                        // -1 < 0 and entry 0 is created.
                        CertAndSignatureList.Add(new X509CertAndSignature());
                    }

                    CertAndSignatureList[certListIndex].X509Cert.Add(element);
                }

                return true;
            }

            public void OnException(Exception e)
            {
                Exception = e;
                DoneSignal.Set();
            }

            public void OnNoElement()
            {
                DoneSignal.Set();
            }

            public void ThrowExceptionIfErrorOccurred()
            {
                if (Exception != null) throw Exception; // rethrow exception

                // An empty certificates field is an error for both Load and
                // RetrieveAllSenderX509Cert.
                if (0 == CertAndSignatureList.Count)
                    throw new Exception("No sender x509 certificate found");
            }
        }

        /// <summary>
        /// Reads the signerInfos set under 0/1/0/5/ and, for each signer, matches its
        /// issuerAndSerialNumber against the certificates from the certificate pass, storing the
        /// encryptedDigest bytes in the matching entry.
        /// </summary>
        private class RetrieveTargetedValueFromSignerInfosSection : IAsn1DecodeListener
        {
            public RetrieveTargetedValueFromSignerInfosSection(List<X509CertAndSignature> certAndSignatureList)
            {
                CertAndSignatureList = certAndSignatureList;
                DoneSignal = new AutoResetEvent(false);
                IssuerAndSerialNoToMatchAgainst = new List<Asn1Element>();
                Encoder = new BerEncoder();
                ConstructIssuerAndSerialNoPerformed = false;

                Exception = null;
            }

            public AutoResetEvent DoneSignal { get; private set; }

            private List<X509CertAndSignature> CertAndSignatureList { get; set; }

            private List<Asn1Element> IssuerAndSerialNoToMatchAgainst { get; set; }

            private BerEncoder Encoder { get; set; }

            private bool ConstructIssuerAndSerialNoPerformed { get; set; }

            private Exception Exception { get; set; }

            public bool OnElement(Asn1Element element)
            {
                if (IsPartOfSignerInfo(element))
                {
                    if (0 == CertAndSignatureList.Count)
                    {
                            // initially we expect the signercertinfos section to be parsed first so that we have access to 
                            // cert and signerCertInfos so we can properly determine the signatures
                            // if this is not the case then we simply halt from futher data processing so that the decoding 
                            // process will terminate itself when a full element is processed
                            DoneSignal.Set();
                            return false;
                    }

                    // Runs once, on the first signerInfo element, after the list is known to be
                    // non-empty.
                    ConstructIssuerAndSerialNo();

                    // Same layout as the recipients: index 5 equal to 1 marks the
                    // issuerAndSerialNumber field.
                    if (IsPartOfSignerIssuerAndSerialNumber(element)) IssuerAndSerialNoToMatchAgainst.Add(element);

                    if (IsRandomKeyEncryptedSignatureOfPlaintextHashValue(element))
                    {
                        byte[] candidateEncodedIssuerAndSerialNo = Encoder.Encode(IssuerAndSerialNoToMatchAgainst.
                                                                                      ToArray());
                        // each signer has its own check sum for verification
                        foreach (X509CertAndSignature certAndSignature in CertAndSignatureList)
                        {
                            // The first certificate with equal bytes takes the signature; a signer
                            // that matches none is skipped.
                            if (candidateEncodedIssuerAndSerialNo.SequenceEqual(
                                                                                certAndSignature.
                                                                                    EncodedIssuerAndSerialNo))
                            {
                                certAndSignature.Signature = element.Value as byte[];
                                break;
                            }
                        }
                        
                        // Cleared after every signer so the next one starts empty.
                        IssuerAndSerialNoToMatchAgainst.Clear();
                    }
                }

                return true;
            }

            private void ConstructIssuerAndSerialNo()
            {
                if (ConstructIssuerAndSerialNoPerformed) return;

                // Pkcs7Util reads each certificate from its elements using that certificate's path
                // prefix, e.g. 0/1/0/4/1/ for the second certificate.
                BerEncoder encoder = new BerEncoder();
                for (int x = 0; x < CertAndSignatureList.Count; x++)
                {
                    CertAndSignatureList[x].EncodedIssuerAndSerialNo =
                        encoder.Encode(Pkcs7Util.ToIssuerAndSerialNo(CertAndSignatureList[x].X509Cert.ToArray(), "0/1/0/4/" + x + "/"));
                }

                ConstructIssuerAndSerialNoPerformed = true;
            }

            private static bool IsPartOfSignerInfo(Asn1Element e)
            {
                return e.GetPathAsString().
                    StartsWith("0/1/0/5/");
                    // sequence.set.sequence.sequence
                    // version.issuerAndSerialNumber.digestAlgorithm.digestEncryptionAlgorithm.encryptedDigest
            }

            private static bool IsPartOfSignerIssuerAndSerialNumber(Asn1Element e)
            {
                return e.depth >= 5 && e.GetPath()[5] == 1;
                // 5 depth count starts at 1, 0 is top level, so depth 5 is sequence.set.sequence.sequence.x
                // signerInfos.issuerAndSerialNumber
            }

            private static bool IsRandomKeyEncryptedSignatureOfPlaintextHashValue(Asn1Element e)
            {
                // Example: 0/1/0/5/0/4 is the first signer's encryptedDigest.
                return e.MatchPath("0/1/0/5/*/4");
                // sequence.set.sequence.sequence.encryptedDigest
                // version.issuerAndSerialNumber.digestAlgorithm.digestEncryptionAlgorithm.encryptedDigest
            }

            public void OnException(Exception e)
            {
                Exception = e;
                DoneSignal.Set();
            }

            public void OnNoElement()
            {
                DoneSignal.Set();
            }

            public void ThrowExceptionIfErrorOccurred()
            {
                if (Exception != null) throw Exception; // rethrow exception

                // for each public key signing authority there can be more than 1 signature from
                // different private key signing authorities at the same level in the heirarchy
                // and each signature should be associated with its own serial number and issuer name
                foreach (X509CertAndSignature certAndSignature in CertAndSignatureList)
                {
                    // Every certificate must have received a signature; one without a matching
                    // signer fails the whole load.
                    if (null == certAndSignature.Signature)
                        throw new Exception("No matching signer X509 issuer and serial no found");
                }
            }
        }
        #endregion helper classes

        #endregion private classes
    }
}
