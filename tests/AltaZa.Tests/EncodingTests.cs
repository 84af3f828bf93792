/*
 * Tests the two container formats directly, without encryption. Sections, WriteSteps and WritePlf
 * form one path: section contents, then the ordered write requests, then the finished bytes, which
 * later tests reuse as the expected file. A PLF file is read back whole, in ranges and after
 * damage. It is also written and read through the pipe-based BeginWrite/BeginRead and the
 * callback-based BeginWriteAll/BeginReadAll, and each result is compared byte for byte with the
 * synchronous one; StepSource and DataSink are the caller's side of the callback loops. A PKCS#7
 * message is built from seeded random bytes with Pkcs7Writer and taken apart with Pkcs7Reader, and
 * format detection is checked against other data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using AltaZa.Crypto.Encoding;
using Xunit;

namespace AltaZa.Tests
{
    public class EncodingTests
    {
        /// <summary>
        /// Content sections in the order the writer requires them.
        /// </summary>
        private static readonly PlfParam[] Chain =
        {
            PlfParam.ContentEncAlgoId, PlfParam.EncAlgoParam, PlfParam.EncContentData, PlfParam.HashAlgoId,
            PlfParam.EncContentDataHash, PlfParam.CEKEncAlgoId, PlfParam.CEKEncAlgoParam, PlfParam.EncCEK,
            PlfParam.SGNAlgoId, PlfParam.SGNData, PlfParam.SignerCert
        };

        /// <summary>
        /// An unsigned file has the first eight sections and a signed one adds SGNAlgoId, SGNData
        /// and SignerCert, hence 8 or 11. Each other section is 20 plus (int)p mod 7 bytes long,
        /// and byte i holds i * 7 + p, so sections differ from one another and a swapped section
        /// would fail the comparison.
        /// </summary>
        private static Dictionary<PlfParam, byte[]> Sections(bool signed)
        {
            // Distinct content per section; EncContentData spans more than two 2048-byte blocks, and
            // CEKEncAlgoParam is empty, as 001 writes it.
            return Chain.Take(signed ? 11 : 8).ToDictionary(p => p, p =>
                Enumerable.Range(0, p == PlfParam.EncContentData ? 5000 : p == PlfParam.CEKEncAlgoParam ? 0 : 20 + (int)p % 7)
                    .Select(i => (byte)(i * 7 + (int)p)).ToArray());
        }

        /// <summary>
        /// Yields the three count headers first, then each section in dictionary enumeration order,
        /// which these tests expect to match Chain.
        /// </summary>
        private static IEnumerable<PlfData> WriteSteps(Dictionary<PlfParam, byte[]> sections)
        {
            bool signed = sections.ContainsKey(PlfParam.SGNData);
            // The counts must agree with the sections that follow: always one encrypted key, and
            // one signature and one signer certificate only when SGNData is present.
            yield return PlfData.GetWriteHeaderData(PlfParam.EncCEKCount, 1);
            yield return PlfData.GetWriteHeaderData(PlfParam.SGNCount, signed ? 1 : 0);
            yield return PlfData.GetWriteHeaderData(PlfParam.SignerCertCount, signed ? 1 : 0);
            foreach (var section in sections)
            {
                if (section.Key == PlfParam.EncContentData)
                {
                    // Partial blocks, the last one flagged.
                    for (int offset = 0; offset < section.Value.Length; offset += 1800)
                    {
                        // 5000 bytes in 1800-byte steps gives blocks at offsets 0, 1800 and 3600,
                        // the last one 1400 bytes long; only 3600 is flagged last, since 3600 +
                        // 1800 >= 5000.
                        byte[] block = section.Value.Skip(offset).Take(1800).ToArray();
                        yield return PlfData.GetWritePartialContentData(section.Key, block, offset,
                                                                        offset + 1800 >= section.Value.Length);
                    }
                }
                else if (section.Key == PlfParam.EncCEK)
                {
                    // Ended by an empty last block, the way a closing stream ends its section.
                    yield return PlfData.GetWritePartialContentData(section.Key, section.Value, 0, false);
                    yield return PlfData.GetWritePartialContentData(section.Key, new byte[0], section.Value.Length, true);
                }
                else
                {
                    yield return PlfData.GetWriteCompleteContentData(section.Key, section.Value);
                }
            }
        }

        /// <summary>
        /// The assertion expects Finalise to return the total length of the file it completes, and
        /// the bytes are taken only after Finalise.
        /// </summary>
        private static byte[] WritePlf(Dictionary<PlfParam, byte[]> sections)
        {
            var output = new MemoryStream();
            Plf writer = Plf.GetWriter(output, PlfMagicNumber.SL);
            foreach (PlfData step in WriteSteps(sections))
            {
                writer.Write(step);
            }
            Assert.Equal(output.Length, writer.Finalise());
            return output.ToArray();
        }

        [Fact]
        public void PlfFileReadsBackWhatWasWritten()
        {
            foreach (bool signed in new[] { true, false })
            {
                var sections = Sections(signed);
                byte[] file = WritePlf(sections);

                Assert.True(Plf.IsPlfEncoding(new MemoryStream(file)));
                Plf reader = Plf.GetReader(new MemoryStream(file));
                // A header value is read back by requesting a complete item of that parameter and
                // taking its HeaderValue.
                Assert.Equal(1, reader.Read(PlfData.GetReadCompleteData(PlfParam.EncCEKCount)).HeaderValue);
                Assert.Equal(signed ? 1 : 0, reader.Read(PlfData.GetReadCompleteData(PlfParam.SGNCount)).HeaderValue);
                Assert.Equal(signed ? 1 : 0, reader.Read(PlfData.GetReadCompleteData(PlfParam.SignerCertCount)).HeaderValue);
                // WriteSteps never writes EncContentDataLen, yet it reads back as 5000, the number
                // of content bytes.
                Assert.Equal(5000, reader.Read(PlfData.GetReadCompleteData(PlfParam.EncContentDataLen)).HeaderValue);
                // SignerCert is listed as supported only in the signed file, where SGNCount and
                // SignerCertCount are 1.
                Assert.Equal(signed, reader.SupportedParams.Contains(PlfParam.SignerCert));
                foreach (var section in sections)
                {
                    Assert.Equal(section.Value, reader.Read(PlfData.GetReadCompleteData(section.Key)).ContentValue);
                }

                // A partial read takes an offset and a length; bytes 100 to 149 end well before
                // 5000, so IsLastBlock stays false.
                PlfData middle = reader.Read(PlfData.GetReadPartialData(PlfParam.EncContentData, 100, 50));
                Assert.Equal(sections[PlfParam.EncContentData].Skip(100).Take(50), middle.ContentValue);
                Assert.False(middle.IsLastBlock);
                // Asking for 2048 bytes at offset 4000 returns only the remaining 1000 and flags
                // the block as last, so an over-long request is clipped at the section's end.
                PlfData tail = reader.Read(PlfData.GetReadPartialData(PlfParam.EncContentData, 4000, 2048));
                Assert.Equal(sections[PlfParam.EncContentData].Skip(4000), tail.ContentValue);
                Assert.True(tail.IsLastBlock);
            }
        }

        [Fact]
        public void DamagedPlfFileIsRejected()
        {
            byte[] file = WritePlf(Sections(true));

            // Cut inside the header.
            Assert.Throws<InvalidFileFormatException>(() => Plf.GetReader(new MemoryStream(file.Take(30).ToArray())));
            // Cut inside the last section: the header is whole, the section is short.
            Plf reader = Plf.GetReader(new MemoryStream(file.Take(file.Length - 1).ToArray()));
            Assert.Throws<InvalidFileFormatException>(() => reader.Read(PlfData.GetReadCompleteData(PlfParam.SignerCert)));
            // A content length (EncContentDataLen, bytes 18-21) that no longer adds up to the file size.
            byte[] altered = (byte[])file.Clone();
            // Changing one byte of that length makes the header disagree with the stream size,
            // which GetReader rejects before any section is read.
            altered[21]++;
            Assert.Throws<InvalidFileFormatException>(() => Plf.GetReader(new MemoryStream(altered)));
            altered = (byte[])file.Clone();
            // A different first byte breaks the magic number, which is reported with a different
            // exception type than a damaged file that was recognised.
            altered[0] = (byte)'X';
            Assert.Throws<UnrecognizedFileFormatException>(() => Plf.GetReader(new MemoryStream(altered)));
        }

        /// <summary>
        /// Hands queued steps to BeginWriteAll one at a time; returning null once the queue is
        /// empty tells the writer there is nothing more to write.
        /// </summary>
        private sealed class StepSource : IAsyncWrite
        {
            public Queue<PlfData> Steps;

            public PlfData GetDataFromCaller()
            {
                return Steps.Count > 0 ? Steps.Dequeue() : null;
            }

            public void OperationTerminated()
            {
            }
        }

        /// <summary>
        /// Collects every item BeginReadAll passes back. A ByteCount of 2048 splits the 5000-byte
        /// content into blocks of 2048, 2048 and 904, which is why three EncContentData items are
        /// expected.
        /// </summary>
        private sealed class DataSink : IAsyncRead
        {
            public readonly List<PlfData> Received = new List<PlfData>();

            public int ByteCount
            {
                get { return 2048; }
            }

            public void PassDataToCaller(PlfData data)
            {
                Received.Add(data);
            }

            public void OperationTerminated()
            {
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for completion; if the operation did not end successfully, the
        /// first recorded exception becomes the failure message.
        /// </summary>
        private static void WaitSuccess(IThreadSignal signal)
        {
            Assert.True(signal.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)));
            // Completion stays signalled for every later wait.
            Assert.True(signal.AsyncWaitHandle.WaitOne(0));
            Assert.True(signal.TerminateSuccessfully, signal.Exception == null ? "" : signal.Exception[0].ToString());
        }

        [Fact]
        public void StreamedPlfMatchesTheSynchronousOne()
        {
            var sections = Sections(true);
            byte[] expected = WritePlf(sections);
            byte[] content = sections[PlfParam.EncContentData];

            // BeginWrite: the content section is fed through a pipe; 5000 is not a multiple of the
            // writer's 2048-byte block.
            var output = new MemoryStream();
            Plf writer = Plf.GetWriter(output, PlfMagicNumber.SL);
            foreach (PlfData step in WriteSteps(sections))
            {
                // Only the first EncContentData step, at offset 0, starts BeginWrite with the
                // whole content; the later partial steps from WriteSteps are skipped.
                if (step.ParamType != PlfParam.EncContentData)
                {
                    writer.Write(step);
                }
                else if (step.Offset == 0)
                {
                    // This thread writes the content into the pipe while the writer consumes it,
                    // and Close ends the data so the section can be completed before WaitSuccess.
                    var pipe = new PipeStream(new MemoryStream());
                    IThreadSignal signal = writer.BeginWrite(PlfData.GetWriteCompleteContentData(PlfParam.EncContentData, pipe));
                    pipe.Write(content, 0, content.Length);
                    pipe.Close();
                    WaitSuccess(signal);
                }
            }
            writer.Finalise();
            // The piped file must be byte-identical to the synchronous one, so the way content is
            // split into blocks must not change the output.
            Assert.Equal(expected, output.ToArray());

            // BeginWriteAll in asynchronous mode.
            output = new MemoryStream();
            // This overload adds version 1.0 and asynchronous mode; BeginWriteAll then pulls steps
            // from StepSource until it gets null.
            writer = Plf.GetWriter(output, PlfMagicNumber.SL, PlfVer.OnePtZero, PlfMode.Asynchronous, false);
            WaitSuccess(writer.BeginWriteAll(new StepSource { Steps = new Queue<PlfData>(WriteSteps(sections)) }));
            writer.Finalise();
            Assert.Equal(expected, output.ToArray());

            // BeginRead: the content section comes out through a pipe.
            Plf reader = Plf.GetReader(new MemoryStream(expected));
            var readPipe = new PipeStream(new MemoryStream());
            IThreadSignal readSignal = reader.BeginRead(PlfData.GetReadCompleteData(PlfParam.EncContentData, readPipe));
            var piped = new MemoryStream();
            var buffer = new byte[1000];
            // Drains the pipe on this thread until Read returns 0, collecting the section while
            // BeginRead fills the pipe.
            for (int n; (n = readPipe.Read(buffer, 0, buffer.Length)) > 0;)
            {
                piped.Write(buffer, 0, n);
            }
            WaitSuccess(readSignal);
            Assert.Equal(content, piped.ToArray());

            // BeginReadAll in asynchronous mode: every header, then each section in blocks.
            reader = Plf.GetReader(new MemoryStream(expected), PlfMode.Asynchronous, false);
            var sink = new DataSink();
            WaitSuccess(reader.BeginReadAll(sink));
            // In this mode header values arrive as items too, EncContentDataLen among them.
            Assert.Equal(5000, sink.Received.Single(d => d.ParamType == PlfParam.EncContentDataLen).HeaderValue);
            foreach (var section in sections)
            {
                var blocks = sink.Received.Where(d => d.ParamType == section.Key).ToList();
                // Each section's blocks, joined in arrival order, must rebuild the original bytes,
                // and the final block must carry the last flag.
                Assert.Equal(section.Value, blocks.SelectMany(d => d.ContentValue));
                Assert.True(blocks.Last().IsLastBlock);
            }
            Assert.Equal(3, sink.Received.Count(d => d.ParamType == PlfParam.EncContentData));
        }

        /// <summary>
        /// Reads a certificate from the Data folder beside the test binaries.
        /// </summary>
        private static X509Certificate LoadCert(string name)
        {
            return new X509Certificate(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name)));
        }

        /// <summary>
        /// Conversion callback handed to Pkcs7Reader; the cast expects a MemoryStream and throws
        /// for any other stream type.
        /// </summary>
        private static X509Certificate ToCert(Stream certStream)
        {
            return new X509Certificate(((MemoryStream)certStream).ToArray());
        }

        /// <summary>
        /// Writes all the bytes and then closes the stream, which WritePkcs7 does for each of the
        /// writer's input streams.
        /// </summary>
        private static void Fill(Stream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
            s.Close();
        }

        /// <summary>
        /// Copies from the stream's current position to its end.
        /// </summary>
        private static byte[] ReadAll(Stream s)
        {
            var copy = new MemoryStream();
            s.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void Pkcs7MessageReadsBackWhatWasWritten()
        {
            X509Certificate sender = LoadCert("sender.cer");
            X509Certificate recipient = LoadCert("recipient.cer");
            var random = new Random(7);
            // The seeded Random produces the same key, IV, content and signature bytes on every
            // run.
            byte[] key = new byte[128], iv = new byte[8], content = new byte[3000], signature = new byte[136];
            random.NextBytes(key);
            random.NextBytes(iv);
            random.NextBytes(content);
            random.NextBytes(signature);

            byte[] encoded = WritePkcs7(sender, recipient, key, iv, content, signature);

            Assert.True(Pkcs7Reader.IsPkcs7Encoding(new MemoryStream(encoded)));
            var ciphertext = new MemoryStream(encoded);
            var reader = new Pkcs7Reader(ToCert) { SpecifiedRecipientX509Cert = recipient };
            reader.Load(ciphertext);
            // The streams handed back do not depend on the ciphertext stream.
            ciphertext.Dispose();
            // The reader reports the same algorithm identifier string the writer was given.
            Assert.Equal("1.2.840.113549.3.7", reader.EncryptionAlgorithmOid);
            Assert.Equal(key, ReadAll(reader.PubKeyEncryptedRandomKey));
            Assert.Equal(iv, ReadAll(reader.Iv));
            Assert.Equal(content, ReadAll(reader.RandomKeyEncryptedPlaintext));
            // Single also asserts that the message holds exactly one signer, with the certificate
            // and signature the writer got.
            SenderX509CertAndSignature signer = reader.RetrievedSenderX509CertAndCorrespondingSignature.Single();
            Assert.Equal(sender.GetRawCertData(), ReadAll(signer.X509Cert));
            Assert.Equal(signature, ReadAll(signer.Signature));

            // RetrieveAllSenderX509Cert needs no recipient certificate and works on its own
            // stream.
            Assert.Equal(sender.GetRawCertData(),
                         new Pkcs7Reader(ToCert).RetrieveAllSenderX509Cert(new MemoryStream(encoded)).Single().GetRawCertData());

            // The sender is named in the message, but only as signer.
            var stranger = new Pkcs7Reader(ToCert) { SpecifiedRecipientX509Cert = sender };
            Exception e = Assert.ThrowsAny<Exception>(() => stranger.Load(new MemoryStream(encoded)));
            // The exact message text is asserted, so rewording the reader's exception breaks this
            // test.
            Assert.Equal("No matching recipient X509 issuer and serial no found", e.Message);

            // A version 1 certificate has no version field: the recipient is still named by its
            // issuer and serial number (4660), and found by them.
            X509Certificate v1 = LoadCert("v1.cer");
            byte[] issuer = new X509Certificate2(v1).IssuerName.RawData;
            // Builds the DER form by hand: tag 0x30, a one-byte length covering the issuer name
            // plus four bytes, the issuer, then an INTEGER with tag 0x02, length 2 and the value
            // bytes 0x12 0x34.
            byte[] issuerAndSerial = new byte[] { 0x30, (byte)(issuer.Length + 4) }.Concat(issuer).Concat(new byte[] { 0x02, 0x02, 0x12, 0x34 }).ToArray();
            encoded = WritePkcs7(sender, v1, key, iv, content, signature);
            // Hex strings turn this into a byte-sequence search, so the encoded message must
            // contain that exact structure.
            Assert.Contains(BitConverter.ToString(issuerAndSerial), BitConverter.ToString(encoded));
            reader = new Pkcs7Reader(ToCert) { SpecifiedRecipientX509Cert = v1 };
            reader.Load(new MemoryStream(encoded));
            Assert.Equal(key, ReadAll(reader.PubKeyEncryptedRandomKey));
        }

        /// <summary>
        /// All inputs go in through the writer's own streams rather than as arrays, and the
        /// complete encoded message is returned.
        /// </summary>
        private static byte[] WritePkcs7(X509Certificate sender, X509Certificate recipient, byte[] key, byte[] iv, byte[] content, byte[] signature)
        {
            // The four streams are filled and closed before WriteTo, as the encryptor does.
            var writer = new Pkcs7Writer
            {
                SenderX509Cert = sender,
                RecipientX509Cert = recipient,
                EncryptionAlgorithmOid = "1.2.840.113549.3.7"
            };
            Fill(writer.PubKeyEncryptedRandomKey, key);
            Fill(writer.Iv, iv);
            Fill(writer.RandomKeyEncryptedPlaintext, content);
            Fill(writer.RandomKeyEncryptedSignatureOfPlaintextHashValue, signature);
            var message = new MemoryStream();
            writer.WriteTo(message);
            return message.ToArray();
        }

        [Fact]
        public void OnlyPkcs7SignedAndEnvelopedDataIsRecognised()
        {
            // A PLF file, an empty stream, a certificate and random data must all yield false
            // rather than an exception.
            Assert.False(Pkcs7Reader.IsPkcs7Encoding(new MemoryStream(WritePlf(Sections(false)))));
            Assert.False(Pkcs7Reader.IsPkcs7Encoding(new MemoryStream()));
            // A certificate is DER too, but has no content type at 0/0.
            Assert.False(Pkcs7Reader.IsPkcs7Encoding(new MemoryStream(LoadCert("sender.cer").GetRawCertData())));
            var random = new Random(3);
            for (int i = 0; i < 200; i++)
            {
                // Lengths run from 1 to 3999 bytes, since the upper bound of Random.Next is
                // exclusive.
                byte[] noise = new byte[random.Next(1, 4000)];
                random.NextBytes(noise);
                Assert.False(Pkcs7Reader.IsPkcs7Encoding(new MemoryStream(noise)));
            }
        }
    }
}
