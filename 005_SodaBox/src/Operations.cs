/*
 * Signs and encrypts files into a PLF container and decrypts them, using PFX keys and X.509
 * certificates through the AltaZa crypto library, and also provides helpers for file naming and
 * error logging. Each crypto method reads its key and certificate files into memory and builds
 * sender and recipient participants with the BouncyCastle provider name. It then passes the whole
 * payload through in-memory streams and writes the result to the target path in a single write.
 * Library failures are caught and rethrown as new exceptions whose message is either a short
 * phrase picked by matching the original text or the full original exception text. The constructor
 * sets up the log folder that WriteToErrorLog depends on, and renameFile picks unused names for
 * the certificates that decrypt extracts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using AltaZa.Crypto.Encoding;
using AltaZa.Crypto.BusinessLogic;

namespace SodaBox
{
    class Operations
    {
        /// <summary>
        /// _dataPath is the per-user SodaBox folder under local application data; _errorLogPath
        /// points at logs/error.log inside it, and that folder exists only once the constructor has
        /// run.
        /// </summary>
        private string _errorLogPath, _appPath, _dataPath;

        public Operations()
        {
            // CodeBase is a URI string, so its directory part still carries the scheme prefix; the
            // next line keeps only what follows the first directory separator.
            _appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            _appPath = _appPath.Substring(_appPath.IndexOf(Path.DirectorySeparatorChar) + 1);
            _dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "SodaBox";
            // On Unix both paths get a leading "/" added.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                _appPath = "/" + _appPath;
                _dataPath = "/" + _dataPath;
            }
            _errorLogPath = _dataPath + Path.DirectorySeparatorChar + "logs"
                  + Path.DirectorySeparatorChar + "error.log";
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists, so WriteToErrorLog can open error.log without checking the folder.
            Directory.CreateDirectory(_dataPath + Path.DirectorySeparatorChar + "logs");
        }

        /// <summary>
        /// Builds a local file name from text that holds &lt;Id&gt;...&lt;/Id&gt; and
        /// &lt;Path&gt;...&lt;/Path&gt;, and both tag pairs must be present or Substring throws.
        /// Example: Id 42 with Path /a/b/report.pdf gives "42.report.pdf", while Path
        /// /a/b/report.&lt;32-character suffix&gt; gives "&lt;suffix&gt;.42.report".
        /// fileIdNameToFileName reverses both forms.
        /// </summary>
        public static string fileIdtoFileName(string fileId)
        {
            int tempFrom = fileId.IndexOf("<Id>");
            int tempEnd = fileId.IndexOf("</Id>");

            // Adding 4 here and 6 below skips the length of "<Id>" and "<Path>", so each substring
            // starts right after its opening tag.
            tempFrom = tempFrom + 4;
            string fileIdNumber = fileId.Substring(tempFrom, tempEnd - tempFrom);

            tempFrom = fileId.IndexOf("<Path>");
            tempEnd = fileId.IndexOf("</Path>");
            tempFrom = tempFrom + 6;

            string fileName, fileExtension;

            string fileIdPath = fileId.Substring(tempFrom, tempEnd - tempFrom);
            // Only the last "/"-separated segment of the path is kept.
            fileIdPath = fileIdPath.Substring(fileIdPath.LastIndexOf('/') + 1);

            // If the segment has no '.', LastIndexOf returns -1 and the whole segment is taken as
            // the extension.
            tempFrom = fileIdPath.LastIndexOf('.');
            fileExtension = fileIdPath.Substring(tempFrom + 1);
            // A 32-character extension is moved to the front so that fileIdNameToFileName can
            // recognise it by its length and strip it together with the id.
            if (fileExtension.Length == 32)
            {
                fileIdPath = fileIdPath.Substring(0, tempFrom);
                fileName = fileExtension + "." + fileIdNumber + "." + fileIdPath;
            }
            else
            {
                fileName = fileIdNumber + "." + fileIdPath;
            }

            return fileName;
        }

        /// <summary>
        /// Expects at least one '.' in the name. Example: "42.report.pdf" has a 2-character prefix,
        /// so the result is "report.pdf". "&lt;32 chars&gt;.42.report" first becomes "42.report",
        /// and then the id is cut off, leaving "report".
        /// </summary>
        public static string fileIdNameToFileName(string fileIdName)
        {
            int index = fileIdName.IndexOf('.');
            string parentId = fileIdName.Substring(0, index);
            string origFileName = fileIdName.Substring(index + 1);

            //parentId is GUID, thus minus fileId and GUID.
            if (parentId.Length == 32)
            {
                index = origFileName.IndexOf('.');
                origFileName = origFileName.Substring(index + 1);
            }

            return origFileName;
        }

        /// <summary>
        /// Calls encryptPlf with no recipient PFX override and with the signature and signer
        /// certificate always included. plainText is the path of the input file, not its contents.
        /// </summary>
        public void encryptFile(string plainText, string pfxKey, string pfxPassword, string recipientCert, string cipherPath)
        {
            encryptPlf(plainText, pfxKey, pfxPassword, null, null, null, recipientCert, true, true, cipherPath);
        }

        /// <summary>
        /// Works like encryptPlfShort but takes plaintext that is already in memory. The finally
        /// block closes the caller's fileStream whether or not encryption succeeds, so the caller
        /// cannot reuse it afterwards.
        /// </summary>
        public void encryptStream(MemoryStream fileStream,
                                  string pfxKey, string pfxPassword,
                                  string recipientCert, string cipherPath)
        {
            string cryptoProviderName = "BouncyCastle";
            Stream pfxKeyStream = null;
            Stream recipientCertStream = null;
            MemoryStream encryptedStream = null;

            try
            {
                // Key and certificate files are read fully into memory, and a missing or
                // unreadable file throws here and is rewrapped by the catch below.
                byte[] pfxKeyByte = File.ReadAllBytes(pfxKey);
                pfxKeyStream = new MemoryStream(pfxKeyByte, 0, pfxKeyByte.Length, false, true);

                byte[] recipientCertByte = File.ReadAllBytes(recipientCert);
                recipientCertStream = new MemoryStream(recipientCertByte, 0, recipientCertByte.Length, false, true);

                // The sender is built from the PFX and its password so it can sign, while the
                // recipient is built from a certificate alone.
                ToPlfCryptoEncoding toPlf = new ToPlfCryptoEncoding
                {
                    Sender = new CryptoParticipant(pfxKeyStream, pfxPassword, cryptoProviderName),
                    Recipient = new CryptoParticipant(recipientCertStream, cryptoProviderName),
                    CryptoProviderName = cryptoProviderName
                };

                toPlf.IncludeSignature = true;
                toPlf.IncludeSignerCert = true;

                encryptedStream = new MemoryStream();
                // The whole ciphertext is buffered in memory before cipherPath is opened, so if
                // encryption throws, an existing file at that path is left untouched.
                toPlf.Encrypt(fileStream, encryptedStream);

                // FileMode.Create truncates an existing file or creates a new one.
                using (FileStream fstream = new FileStream(cipherPath, FileMode.Create))
                {
                    var cipherByte = encryptedStream.ToArray();
                    fstream.Write(cipherByte, 0, cipherByte.Length);
                }
            }
            catch (Exception ex)
            {
                // Only this first test compares the whole message, ignoring case; the others match
                // substrings. Any unmatched exception becomes a new Exception whose message is the
                // full original ToString(), stack trace included, with no InnerException set.
                if (string.Equals(ex.Message, "PKCS12 key store mac invalid - wrong password or corrupted file.",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception("Invalid password or corrupted file.");
                }
                else if (ex.Message.Contains("The specified network password is not correct."))
                {
                    throw new Exception("Invalid password or certificate.");
                }
                else if (ex.Message.Contains("Cannot find the requested object") ||
                         ex.Message.Contains("Unable to cast object of type 'Org.BouncyCastle") ||
                         ex.Message.Contains("Object reference not set to an instance of an object"))
                {
                    throw new Exception("Invalid pfx file or certificate used.");
                }
                else if (ex.Message.Contains("Failed to read certificate"))
                {
                    throw new Exception("Invalid certificate used.");
                }
                else
                    throw new Exception(ex.ToString());
            }
            finally
            {
                // The null checks cover failures that happen before a stream was created, such as
                // File.ReadAllBytes failing on the key file.
                if (encryptedStream != null)
                    encryptedStream.Close();
                if (recipientCertStream != null)
                    recipientCertStream.Close();
                if (pfxKeyStream != null)
                    pfxKeyStream.Close();
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        /// <summary>
        /// A fixed-option form of encryptPlf: the signature and signer certificate are always on
        /// and there is no recipient PFX override. plainText and targetPath are both file paths.
        /// </summary>
        public void encryptPlfShort(string plainText,string pfxKey, string pfxPassword,string recipientCert, string targetPath)
        {
            string cryptoProviderName = "BouncyCastle";
            Stream pfxKeyStream = null;
            Stream recipientCertStream = null;
            MemoryStream encryptedStream = null;
            Stream plainStream = null;
            Stream senderPfxStream = null;
            Stream recipientPfxStream = null;
            try
            {
                byte[] pfxKeyByte = File.ReadAllBytes(pfxKey);
                pfxKeyStream = new MemoryStream(pfxKeyByte, 0, pfxKeyByte.Length, false, true);

                byte[] recipientCertByte = File.ReadAllBytes(recipientCert);
                recipientCertStream = new MemoryStream(recipientCertByte, 0, recipientCertByte.Length, false, true);

                byte[] plainTextByte = File.ReadAllBytes(plainText);
               
                ToPlfCryptoEncoding toPlf = new ToPlfCryptoEncoding
                {
                    Sender = new CryptoParticipant(pfxKeyStream, pfxPassword, cryptoProviderName),
                    Recipient = new CryptoParticipant(recipientCertStream, cryptoProviderName),
                    CryptoProviderName = cryptoProviderName
                };

                toPlf.IncludeSignature = true;
                toPlf.IncludeSignerCert = true;

                encryptedStream = new MemoryStream();

                // The arguments (writable false, publiclyVisible true) give a read-only stream
                // over the existing byte array.
                plainStream = new MemoryStream(plainTextByte, 0, plainTextByte.Length, false, true);
                toPlf.Encrypt(plainStream, encryptedStream);

                using (FileStream fstream = new FileStream(targetPath, FileMode.Create))
                {
                    var cipherByte = encryptedStream.ToArray();
                    fstream.Write(cipherByte, 0, cipherByte.Length);
                }
            }
            catch (Exception ex)
            {
                if (string.Equals(ex.Message, "PKCS12 key store mac invalid - wrong password or corrupted file.",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception("Invalid password or corrupted file.");
                }
                else if (ex.Message.Contains("The specified network password is not correct."))
                {
                    throw new Exception("Invalid password or certificate.");
                }
                else if (ex.Message.Contains("Cannot find the requested object") ||
                         ex.Message.Contains("Unable to cast object of type 'Org.BouncyCastle") ||
                         ex.Message.Contains("Object reference not set to an instance of an object"))
                {
                    throw new Exception("Invalid pfx file or certificate used.");
                }
                else if (ex.Message.Contains("Failed to read certificate"))
                {
                    throw new Exception("Invalid certificate used.");
                }
                else
                    throw new Exception(ex.ToString());
            }
            finally
            {
                if (encryptedStream != null)
                    encryptedStream.Close();
                if (plainStream != null)
                    plainStream.Close();
                if (recipientCertStream != null)
                    recipientCertStream.Close();
                if (pfxKeyStream != null)
                    pfxKeyStream.Close();
                if (senderPfxStream != null)
                    senderPfxStream.Close();
                if (recipientPfxStream != null)
                    recipientPfxStream.Close();
            }
        }

        /// <summary>
        /// Signs with the sender PFX and encrypts for the recipient, using the same error-message
        /// mapping as encryptStream. recipientCert is always read, even when a recipient PFX later
        /// replaces that participant, so it must name an existing file.
        /// </summary>
        public void encryptPlf(string plainText, string pfxKey, string pfxPassword,
                               string senderCert, string recipientPfx, string recipientPassword,
                               string recipientCert, bool includeSignature, bool includeSignerCert, string targetPath)
        {
            string cryptoProviderName = "BouncyCastle";
            Stream pfxKeyStream = null;
            Stream recipientCertStream = null;
            MemoryStream encryptedStream = null;
            Stream plainStream = null;
            Stream senderPfxStream = null;
            Stream recipientPfxStream = null;

            try
            {
                byte[] pfxKeyByte = File.ReadAllBytes(pfxKey);
                pfxKeyStream = new MemoryStream(pfxKeyByte, 0, pfxKeyByte.Length, false, true);

                byte[] recipientCertByte = File.ReadAllBytes(recipientCert);
                recipientCertStream = new MemoryStream(recipientCertByte, 0, recipientCertByte.Length, false, true);

                byte[] plainTextByte = File.ReadAllBytes(plainText);

                ToPlfCryptoEncoding toPlf = new ToPlfCryptoEncoding
                {
                    Sender = new CryptoParticipant(pfxKeyStream, pfxPassword, cryptoProviderName),
                    Recipient = new CryptoParticipant(recipientCertStream, cryptoProviderName),
                    CryptoProviderName = cryptoProviderName
                };

                // These flags control whether the PLF output carries a signature and the signer's
                // certificate.
                toPlf.IncludeSignature = includeSignature;
                toPlf.IncludeSignerCert = includeSignerCert;

                //If recipient is specified, override the recipient
                if (!string.IsNullOrEmpty(recipientPfx) && !string.IsNullOrEmpty(recipientPassword))
                {
                    // The override applies only when both the PFX path and its password are
                    // non-empty; with just one of them, the recipient built from recipientCert is
                    // kept. This file stream stays open until the finally block.
                    recipientPfxStream = new FileStream(recipientPfx, FileMode.Open, FileAccess.Read);
                    toPlf.Recipient = new CryptoParticipant(recipientPfxStream, recipientPassword, cryptoProviderName);
                }

                encryptedStream = new MemoryStream();

                plainStream = new MemoryStream(plainTextByte, 0, plainTextByte.Length, false, true);
                // Encryption runs entirely in memory, and targetPath is opened only after it
                // succeeds.
                toPlf.Encrypt(plainStream, encryptedStream);

                using (FileStream fstream = new FileStream(targetPath, FileMode.Create))
                {
                    var cipherByte = encryptedStream.ToArray();
                    fstream.Write(cipherByte, 0, cipherByte.Length);
                }
            }
            catch (Exception ex)
            {
                if (string.Equals(ex.Message, "PKCS12 key store mac invalid - wrong password or corrupted file.",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception("Invalid password or corrupted file.");
                }
                else if (ex.Message.Contains("The specified network password is not correct."))
                {
                    throw new Exception("Invalid password or certificate.");
                }
                else if (ex.Message.Contains("Cannot find the requested object") ||
                         ex.Message.Contains("Unable to cast object of type 'Org.BouncyCastle") ||
                         ex.Message.Contains("Object reference not set to an instance of an object"))
                {
                    throw new Exception("Invalid pfx file or certificate used.");
                }
                else if (ex.Message.Contains("Failed to read certificate"))
                {
                    throw new Exception("Invalid certificate used.");
                }
                else
                    throw new Exception(ex.ToString());
            }
            finally
            {
                if (encryptedStream != null)
                    encryptedStream.Close();
                if (plainStream != null)
                    plainStream.Close();
                if (recipientCertStream != null)
                    recipientCertStream.Close();
                if (pfxKeyStream != null)
                    pfxKeyStream.Close();
                if (senderPfxStream != null)
                    senderPfxStream.Close();
                if (recipientPfxStream != null)
                    recipientPfxStream.Close();
            }
        }

        /// <summary>
        /// Decrypts with no sender, no signature verification and no certificate extraction, and
        /// returns decrypt's result.
        /// </summary>
        public bool decryptFile(string cipherText, string recipientKey, string pfxPassword, string plainText)
        {
            return decrypt(cipherText, recipientKey, pfxPassword, null, null, null, plainText, false, false);
        }

        /// <summary>
        /// The signer certificate files are written to the folder that holds targetFile, or to the
        /// current directory when targetFile has no separator. Returns false, with no plaintext
        /// written, when the content's hash or signature does not match.
        /// </summary>
        public bool decrypt(string cipherText, string recipientKey, string pfxPassword,
                                   string senderPfx, string senderPfxPassword,
                                   string senderCert, string targetFile, bool verifySignature, bool extractCert)
        {
            string cryptoProviderName = "BouncyCastle";
            // Example: targetFile "C:\out\a.txt" gives outputDir "C:\out", while a bare "a.txt"
            // leaves the current directory in place.
            string outputDir = Environment.CurrentDirectory;
            if (targetFile.LastIndexOf(Path.DirectorySeparatorChar) > -1)
            {
                outputDir = targetFile.Substring(0, targetFile.LastIndexOf(Path.DirectorySeparatorChar));
            }

            Stream recipientKeyStream = null;
            Stream senderCertStream = null;
            Stream senderPfxStream = null;
            Stream cipherStream = null;
            Stream decryptedStream = null;
            Stream signerCertStream = null;

            try
            {
                byte[] recipientKeyByte = File.ReadAllBytes(recipientKey);
                recipientKeyStream = new MemoryStream(recipientKeyByte, 0, recipientKeyByte.Length, false, true);

                cipherStream = new FileStream(cipherText, System.IO.FileMode.Open, FileAccess.Read);

                // GetInstance chooses the decoder from the cipher stream's content, and the
                // recipient set next applies whatever format was found; sender and signature
                // options exist only on the PLF decoder.
                FromCryptoEncoding from = FromCryptoEncoding.GetInstance(cipherStream);
                
                from.CryptoProviderName = cryptoProviderName;
                from.Recipient = new CryptoParticipant(recipientKeyStream, pfxPassword, cryptoProviderName);

                if (from.CryptoEncoding == CryptoEncoding.Plf)
                {
                    FromPlfCryptoEncoding fromPlf = from as FromPlfCryptoEncoding;
                    fromPlf.VerifySignatureIfAvailable = verifySignature;
                    if (!string.IsNullOrEmpty(senderCert))
                    {
                        // When both senderCert and senderPfx are given, the PFX participant wins
                        // because it is assigned last. Each stream is closed as soon as its
                        // participant is built, and the second Close in finally is allowed because
                        // Stream.Close on a closed stream has no effect.
                        senderCertStream = new FileStream(senderCert, FileMode.Open, FileAccess.Read);
                        fromPlf.Sender = new CryptoParticipant(senderCertStream, cryptoProviderName);
                        senderCertStream.Close();
                    }
                    if (!string.IsNullOrEmpty(senderPfx) && !string.IsNullOrEmpty(senderPfxPassword))
                    {
                        senderPfxStream = new FileStream(senderPfx, FileMode.Open, FileAccess.Read);
                        fromPlf.Sender = new CryptoParticipant(senderPfxStream, senderPfxPassword, cryptoProviderName);
                        senderPfxStream.Close();
                    }
                }

                decryptedStream = new MemoryStream();

                // Rewinds so that Decrypt reads from the start, however far GetInstance read while
                // detecting the format.
                cipherStream.Seek(0, SeekOrigin.Begin);

                bool decryptResult = from.Decrypt(cipherStream, decryptedStream);

                // When the result is false, nothing is written to targetFile, but the certificate
                // extraction below still runs.
                if (decryptResult)
                {
                    using (FileStream fstream = new FileStream(targetFile, FileMode.Create))
                    {
                        var decryptedByte = (decryptedStream as MemoryStream).ToArray();
                        fstream.Write(decryptedByte, 0, decryptedByte.Length);
                    }
                }
                if (extractCert)
                {
                    // GetSignerCert reads the cipher again, so the stream is rewound once more.
                    // Each signer certificate is written as its raw DER bytes into outputDir under
                    // its CN, and renameFile adds a "-(n)" suffix rather than overwrite an
                    // existing file.
                    cipherStream.Seek(0, SeekOrigin.Begin);
                    foreach (var cert in from.GetSignerCert(cipherStream).ToArray())
                    {
                        //create the certificate file
                        string certPath = renameFile(outputDir + Path.DirectorySeparatorChar + GetExtractedCertFilename(cert.Subject));
                        using (FileStream fstream = new FileStream(certPath, FileMode.Create))
                        {
                            var certByte = cert.GetRawCertData();
                            fstream.Write(certByte, 0, certByte.Length);
                        }
                    }
                }
                return decryptResult;
            }
            catch (Exception ex)
            {
                // This mapping adds recipient cases to the one used for encryption: a missing
                // matching issuer and serial, or RSA decoding failures, all become "Incorrect
                // recipient pfx is used.", and an unsupported encoding becomes "Invalid input file
                // for decryption."
                if (string.Equals(ex.Message, "PKCS12 key store mac invalid - wrong password or corrupted file.",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception("Invalid password or corrupted file.");
                }
                else if (string.Equals(ex.Message, "No matching recipient X509 issuer and serial no found",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception("Incorrect recipient pfx is used.");
                }
                else if (ex.Message.Contains("The specified network password is not correct."))
                {
                    throw new Exception("Invalid password or certificate");
                }
                else if (ex.Message.Contains("Bad Data.") || ex.Message.Contains("unknown block type") ||
                         ex.Message.Contains("block incorrect") || ex.Message.Contains("input too large for RSA cipher"))
                {
                    throw new Exception("Incorrect recipient pfx is used.");
                }
                else if (ex.Message.Contains("Crypto encoding not supported"))
                {
                    throw new Exception("Invalid input file for decryption.");
                }
                else if (ex.Message.Contains("Cannot find the requested object") ||
                         ex.Message.Contains("Unable to cast object of type 'Org.BouncyCastle") ||
                         ex.Message.Contains("Object reference not set to an instance of an object"))
                {
                    throw new Exception("Invalid pfx file or certificate used.");
                }
                else if (ex.Message.Contains("Failed to read certificate"))
                {
                    throw new Exception("Invalid certificate used.");
                }
                else
                    throw new Exception(ex.ToString());
            }
            finally
            {
                if (cipherStream != null)
                    cipherStream.Close();
                if (decryptedStream != null)
                    decryptedStream.Close();
                if (recipientKeyStream != null)
                    recipientKeyStream.Close();
                if (senderCertStream != null)
                    senderCertStream.Close();
                if (signerCertStream != null)
                    signerCertStream.Close();
                if (senderPfxStream != null)
                    senderPfxStream.Close();
            }
        }

        /// <summary>
        /// Keeps the text after the last "CN=" and replaces characters that are not allowed in file
        /// names with '_'. Example: "O=Org, CN=Demo/Unit" gives "Demo_Unit.cer". Any attributes
        /// that follow the CN stay in the name, and with no "CN=" the index is -1, so only the
        /// first two characters are dropped.
        /// </summary>
        string GetExtractedCertFilename(string cerSubject)
        {
            cerSubject = cerSubject.Substring(cerSubject.LastIndexOf("CN=") + 3);
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                cerSubject = cerSubject.Replace(invalidChar, '_');
            }
            cerSubject = cerSubject + ".cer";
            return cerSubject;
        }

        /// <summary>
        /// Adds one line of the form "yyyy-MM-dd HH:mm:ss&lt;TAB&gt;message" in local time. Both
        /// branches write the same line, and the StreamWriter creates the file when it is missing.
        /// Both rely on the logs folder that the constructor created.
        /// </summary>
        public void WriteToErrorLog(string errorMessage)
        {
            string timenow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (File.Exists(_errorLogPath))
            {
                using (StreamWriter write = File.AppendText(_errorLogPath))
                {
                    write.WriteLine(timenow + "\t" + errorMessage);
                }
            }
            else
            {
                using (StreamWriter write = new StreamWriter(_errorLogPath))
                {
                    write.WriteLine(timenow + "\t" + errorMessage);
                }
            }
        }

        /// <summary>
        /// Returns filePath unchanged when no file exists there; otherwise it returns the first
        /// unused "name-(n)" variant, starting at n = 1. Example: if "d\report.pdf" exists, the
        /// result is "d\report-(1).pdf", then "-(2)" and so on.
        /// </summary>
        public string renameFile(string filePath)
        {
            if (!File.Exists(filePath))
                return filePath;

            string renameFilePath = "";
            int counter = 1;
            string fileNameOnly = filePath.Substring(filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            // With no separator, LastIndexOf returns -1, so path is empty and the whole string is
            // treated as the file name.
            string path = (filePath.Substring(0, filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1));
            string extension = "";
            string sigExtension = "";

            // The test is "> 0" rather than ">= 0", so a name starting with '.', such as
            // ".config", counts as having no extension.
            if (fileNameOnly.LastIndexOf('.') > 0)
            {
                extension = fileNameOnly.Substring(fileNameOnly.LastIndexOf('.'));
                fileNameOnly = fileNameOnly.Substring(0, fileNameOnly.LastIndexOf('.'));
            }
            
            // For .plf and .p7 files, the inner extension stays with the outer one, so
            // "doc.pdf.plf" becomes "doc-(1).pdf.plf".
            if ((extension.Equals(".plf", StringComparison.InvariantCultureIgnoreCase) || 
                extension.Equals(".p7", StringComparison.InvariantCultureIgnoreCase)) &&
                fileNameOnly.LastIndexOf('.') > 0)
            {
                sigExtension = fileNameOnly.Substring(fileNameOnly.LastIndexOf('.'));
                fileNameOnly = fileNameOnly.Substring(0, fileNameOnly.LastIndexOf('.'));
            }

            // An existing "-(n)" suffix is removed so numbering starts again from the base name.
            // Example: "report-(1).pdf" gives base "report", and since report-(1).pdf exists, the
            // result is "report-(2).pdf". The test only checks that the name ends in ')' and that
            // '-' comes right before the last '(', so "a-(x)" is also cut to "a".
            if ((fileNameOnly.LastIndexOf(')') == fileNameOnly.Length - 1) && 
                (fileNameOnly.LastIndexOf('-') == fileNameOnly.LastIndexOf('(') - 1))
            {
                fileNameOnly = fileNameOnly.Substring(0, fileNameOnly.LastIndexOf('-'));
            }

            renameFilePath = path + fileNameOnly + string.Format("-({0})", counter) + sigExtension + extension;

            // Counts upward until the first name that does not exist yet; the loop has no upper
            // bound.
            while (File.Exists(renameFilePath))
            {
                counter++;
                renameFilePath = path + fileNameOnly + string.Format("-({0})", counter) + sigExtension + extension;
            }
            return renameFilePath;
        }
    }
}
