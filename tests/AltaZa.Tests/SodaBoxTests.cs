/*
 * Runs SodaBox's encrypt, list, download and delete jobs end to end against a local ownCloud
 * server on a loopback port. The constructor starts the server with two accounts and opens an
 * authenticator and a data store for each. Dispose closes them and then deletes the temporary
 * folder. Helpers make key pairs, upload files as alice and share them with bob, and find bob's
 * Shared folder, which every FileListCacheStore resync reads. Each test builds its own
 * FileListCacheStore on a new data folder, so cache files never carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AltaZa.Crypto.Engine;
using AltaZa.Crypto.Operation;
using AltaZa.DataStore;
using AltaZa.DataStore.OwnCloud;
using SodaBox;
using Stubs;
using Xunit;

namespace AltaZa.Tests
{
    /// <summary>
    /// SodaBox's jobs through FileListCacheStore and Operations, joined as MainForm joins them,
    /// against the ownCloud stand-in: alice shares files with bob, who lists, downloads, decrypts
    /// and deletes them.
    /// </summary>
    public class SodaBoxTests : IDisposable
    {
        private const string Password = "secret";

        /// <summary>
        /// A GUID in the name keeps each test class instance in its own folder; xUnit creates a new
        /// instance for every fact.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "SodaBoxTests-" + Guid.NewGuid().ToString("N"));
        private readonly OwnCloudServer _server;
        private readonly OwnCloudAuthenticator _alice, _bob;
        private readonly DataStore.DataStore _aliceStore, _bobStore;

        public SodaBoxTests()
        {
            Directory.CreateDirectory(_folder);
            int port = LoopbackPort.Free();
            // Each account's password must equal the Password constant, because both
            // authenticators below log in with it.
            _server = new OwnCloudServer(port, "5.0.6", new[] { "alice:secret", "bob:secret" });
            _server.Start();
            // Both authenticators are built from this URL, so they reach the server started on the
            // chosen port.
            string url = "http://127.0.0.1:" + port;
            _alice = OwnCloudDataStore.GetAuthenticator(url, "alice", Password);
            _aliceStore = OwnCloudDataStore.GetDataStore(_alice);
            _bob = OwnCloudDataStore.GetAuthenticator(url, "bob", Password);
            _bobStore = OwnCloudDataStore.GetDataStore(_bob);
        }

        public void Dispose()
        {
            // The authenticators are disposed before the server they talk to, and the folder is
            // removed last.
            _alice.Dispose();
            _bob.Dispose();
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;
        }

        /// <summary>
        /// Writes name.cer and name.pfx into the test folder and returns the path without extension.
        /// </summary>
        private string NewKeyPair(string name, int keySizeInBits = 1024)
        {
            // Callers append ".cer" or ".pfx" to this extensionless path.
            string path = Path.Combine(_folder, name);
            var generator = new SelfSignedKeyPair();
            generator.InitCrypto(AsymmetricAlgorithmId.RSA, Provider.BouncyCastle, keySizeInBits);
            // The subject and issuer are both CN=name, so the certificate is self-signed. Validity
            // begins a day back, so it is valid at once. The CN also names the signer certificate
            // that decrypt saves.
            generator.InitX509("CN=" + name, new byte[] { 7 }, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), "CN=" + name, SignatureId.SHA1withRSA, true);
            // The PKCS#12 file is protected with Password, which the tests pass to decrypt;
            // "wrong" must then fail.
            generator.InitPkcs12(name, Password);
            // Both streams are disposed after Generate, so the files are complete before any test
            // reads them.
            using (var cert = File.Create(path + ".cer"))
            using (var pfx = File.Create(path + ".pfx"))
            {
                generator.Generate(cert, pfx);
            }
            return path;
        }

        /// <summary>
        /// Alice uploads the file and shares it with bob; it then lies in bob's Shared folder.
        /// </summary>
        private string ShareWithBob(string name, byte[] content)
        {
            // The returned id is read from this metadata after the upload stream is closed.
            var metadata = new FileMetadata { Name = name, ContentType = "application/octet-stream", SizeInBytes = content.Length };
            using (var stream = _aliceStore.CreateNewFile(metadata))
            {
                stream.Write(content, 0, content.Length);
            }
            var sharing = (ISharable)_aliceStore;
            // Single throws unless exactly one sharing party is named bob; the share grants read
            // access only.
            sharing.EnableFileOrFolderSharing(metadata.FileId, sharing.ReadAllowedSharingPartyInfo("bob").Single(), SharingPermission.AllowRead);
            return metadata.FileId;
        }

        private string BobsSharedFolderId()
        {
            // Single throws when bob has no "/Shared" folder, which happens once nothing is shared
            // with him.
            return ((IFolderAware)_bobStore).ReadRootFolderContent(ResourceType.Folder).Single(folder => folder.Name == "/Shared").FileId;
        }

        private List<FileStatusData> Resync(FileListCacheStore cacheStore)
        {
            // The cache file name "bob.cache" is the file the tests later read under
            // dataPath/cache.
            return cacheStore.GUIResync("bob.cache", _bobStore, BobsSharedFolderId());
        }

        [Fact]
        public void EncryptsForACertificateAndDecryptsWithTheKey()
        {
            // Carol's smaller key always fails on the key encrypted for bob, never by chance.
            string alice = NewKeyPair("alice"), bob = NewKeyPair("bob"), carol = NewKeyPair("carol", 512);
            string plain = Path.Combine(_folder, "letter.txt");
            File.WriteAllText(plain, "Dear Bob");
            var operations = new Operations();

            // The file is signed with alice's pfx and encrypted for bob's certificate.
            operations.encryptFile(plain, alice + ".pfx", Password, bob + ".cer", plain + ".plf");
            string outputFolder = NewFolder("out");
            string decrypted = Path.Combine(outputFolder, "letter.txt");
            Assert.True(operations.decrypt(plain + ".plf", bob + ".pfx", Password, null, null, null, decrypted, true, true));
            Assert.Equal("Dear Bob", File.ReadAllText(decrypted));
            // The signer's certificate is saved beside the plaintext, named after its CN.
            Assert.Equal(File.ReadAllBytes(alice + ".cer"), File.ReadAllBytes(Path.Combine(outputFolder, "alice.cer")));
            // The file is only read: another reader that allows no writer does not stop it.
            using (new FileStream(plain + ".plf", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // decryptFile must succeed while the open handle denies write access.
                operations.decryptFile(plain + ".plf", bob + ".pfx", Password, decrypted + "2");
            }
            Assert.Equal("Dear Bob", File.ReadAllText(decrypted + "2"));

            // A wrong pfx password fails with this message.
            Assert.Equal("Invalid password or corrupted file.",
                Assert.Throws<Exception>(() => operations.decryptFile(plain + ".plf", bob + ".pfx", "wrong", decrypted)).Message);
            // carol's pfx is not the recipient's key, so decryption is refused with this message.
            Assert.Equal("Incorrect recipient pfx is used.",
                Assert.Throws<Exception>(() => operations.decryptFile(plain + ".plf", carol + ".pfx", Password, decrypted)).Message);
            // The plain text file is not a .plf container and is rejected.
            Assert.Equal("Invalid input file for decryption.",
                Assert.Throws<Exception>(() => operations.decryptFile(plain, bob + ".pfx", Password, decrypted)).Message);

            // A content byte altered: decrypt says so and writes no plaintext.
            File.WriteAllText(plain, new string('x', 20000));
            operations.encryptFile(plain, alice + ".pfx", Password, bob + ".cer", plain + ".plf");
            byte[] altered = File.ReadAllBytes(plain + ".plf");
            // With 20000 bytes of plaintext, the midpoint falls in the encrypted content. XOR with
            // 0x55 always changes that byte, because the mask is nonzero.
            altered[altered.Length / 2] ^= 0x55;
            File.WriteAllBytes(plain + ".plf", altered);
            Assert.False(operations.decrypt(plain + ".plf", bob + ".pfx", Password, null, null, null, decrypted + "3", true, false));
            Assert.False(File.Exists(decrypted + "3"));
        }

        [Fact]
        public void ListsAndDownloadsTheSelectedSharedFiles()
        {
            ShareWithBob("/kept.txt", Encoding.UTF8.GetBytes("kept"));
            string takenId = ShareWithBob("/taken.txt", Encoding.UTF8.GetBytes("taken"));
            string dataPath = NewFolder("data"), destination = NewFolder("downloads");
            // The cache file for this store is kept under dataPath/cache.
            var cacheStore = new FileListCacheStore(dataPath);

            var listed = Resync(cacheStore);
            // Names carry bob's "/Shared" prefix, and they are sorted because the listing order is
            // not asserted.
            Assert.Equal(new[] { "/Shared/kept.txt", "/Shared/taken.txt" }, listed.Select(f => f.Name).OrderBy(n => n));
            // A fresh cache marks every listed file as New.
            Assert.All(listed, f => Assert.Equal("New", f.Status));

            string status = null, fileName = null, errorMessage = null;
            // The counter is reset before each new batch of selected ids.
            cacheStore.ResetSelectedListCounter();
            // Passing true keeps kept.txt on the server; the later listing still shows it.
            cacheStore.GetSelectedFiles(_bobStore, (IFolderAware)_bobStore, destination, true, new List<string> { listed.Single(f => f.Name.EndsWith("kept.txt")).FileId },
                "bob", ref status, ref fileName, ref errorMessage);
            Assert.Equal("success", status);
            Assert.Equal("/Shared/kept.txt", fileName);
            cacheStore.ResetSelectedListCounter();
            // Passing false removes taken.txt from bob's view after the download.
            cacheStore.GetSelectedFiles(_bobStore, (IFolderAware)_bobStore, destination, false, new List<string> { listed.Single(f => f.Name.EndsWith("taken.txt")).FileId },
                "bob", ref status, ref fileName, ref errorMessage);
            Assert.Equal("success", status);
            // An empty selection downloads nothing and leaves fileName null.
            cacheStore.GetSelectedFiles(_bobStore, (IFolderAware)_bobStore, destination, false, new List<string>(), "bob", ref status, ref fileName, ref errorMessage);
            Assert.Null(fileName);
            // Flush writes the cache file that the new store reads below.
            cacheStore.Flush();

            Assert.Equal("kept", File.ReadAllText(Path.Combine(destination, "kept.txt")));
            Assert.Equal("taken", File.ReadAllText(Path.Combine(destination, "taken.txt")));
            // Without toPreserve the file left bob's view only; alice still has it.
            Assert.Equal(new[] { "/Shared/kept.txt" }, ((IFolderAware)_bobStore).ReadFolderContent(BobsSharedFolderId()).Select(f => f.Name));
            // alice can still open taken.txt by its id after bob's delete.
            Assert.NotNull(_aliceStore.OpenFileForReading(takenId));

            // A new store reads the downloaded entry from the cache file and offers it again.
            var again = Resync(new FileListCacheStore(dataPath));
            // Only kept.txt is still listed, and its status comes from the persisted cache.
            Assert.Equal("Downloaded", again.Single().Status);
            // Cache entries are tab-separated, with the status as the last field.
            Assert.Contains("\tDownloaded", File.ReadAllText(Path.Combine(dataPath, "cache", "bob.cache")));
        }

        [Fact]
        public void DownloadsEveryNewFileAndDeletesOnTheServer()
        {
            ShareWithBob("/one.txt", Encoding.UTF8.GetBytes("one"));
            ShareWithBob("/two.txt", Encoding.UTF8.GetBytes("two"));
            string dataPath = NewFolder("data"), destination = NewFolder("downloads");
            var cacheStore = new FileListCacheStore(dataPath);

            // This resync only queues the files; GetNextFile then takes them one by one.
            cacheStore.Resync("bob.cache", _bobStore, BobsSharedFolderId());
            var downloaded = new List<string>();
            string status = null, fileName = null;
            while (true)
            {
                // Preserving here keeps both files on the server, so the resync below still lists
                // them.
                cacheStore.GetNextFile(_bobStore, (IFolderAware)_bobStore, destination, true, "bob", ref status, ref fileName);
                // A null fileName means the queue is empty and ends the loop.
                if (fileName == null)
                {
                    break;
                }
                Assert.Equal("success", status);
                downloaded.Add(fileName);
            }
            Assert.Equal(new[] { "/Shared/one.txt", "/Shared/two.txt" }, downloaded.OrderBy(n => n));
            Assert.Equal("two", File.ReadAllText(Path.Combine(destination, "two.txt")));

            var listed = Resync(cacheStore);
            string oneId = listed.Single(f => f.Name.EndsWith("one.txt")).FileId;
            string twoId = listed.Single(f => f.Name.EndsWith("two.txt")).FileId;
            string errorMessage = null;
            string copy = Path.Combine(destination, "copy-of-one.txt");
            // downloadFile writes to the exact path given, with no renaming.
            cacheStore.downloadFile(_bobStore, copy, oneId, ref status, ref errorMessage);
            Assert.Equal("success", status);
            Assert.Equal("one", File.ReadAllText(copy));

            // oneId is deleted on the server.
            cacheStore.DeleteFiles((IFolderAware)_bobStore, new List<string> { oneId }, ref errorMessage);
            // DeleteCloudFiles also removes the local copy that carries the name fileIdtoFileName gives.
            string localCopy = Path.Combine(destination, Operations.fileIdtoFileName(twoId));
            // The local file is created first, so its absence afterward proves DeleteCloudFiles
            // removed it.
            File.WriteAllText(localCopy, "two");
            cacheStore.DeleteCloudFiles((IFolderAware)_bobStore, new List<string> { twoId }, destination, ref errorMessage);
            Assert.False(File.Exists(localCopy));
            // With nothing shared any more, bob's root has no Shared folder.
            Assert.Empty(((IFolderAware)_bobStore).ReadRootFolderContent());
            // Deletion is recorded in the cache as id, name and the Deleted status.
            Assert.Contains(oneId + "\t/Shared/one.txt\tDeleted", File.ReadAllText(Path.Combine(dataPath, "cache", "bob.cache")));
        }

        [Fact]
        public void RenamesTakenNamesAndMapsIdsToFileNames()
        {
            string dataPath = NewFolder("data");
            // Both renamers must follow the same numbering rules, so one loop checks each of them.
            var renamers = new Func<string, string>[] { new Operations().renameFile, new FileListCacheStore(dataPath).renameFile };
            foreach (var renameFile in renamers)
            {
                string folder = NewFolder(Guid.NewGuid().ToString("N"));
                string report = Path.Combine(folder, "report.txt.plf");
                // A name that is not taken comes back unchanged.
                Assert.Equal(report, renameFile(report));
                File.WriteAllText(report, "");
                // The number goes before the whole ".txt.plf" ending, giving "report-(1).txt.plf".
                Assert.Equal(Path.Combine(folder, "report-(1).txt.plf"), renameFile(report));
                File.WriteAllText(Path.Combine(folder, "report-(1).txt.plf"), "");
                // An already numbered name moves to "-(2)" rather than gaining a second suffix.
                Assert.Equal(Path.Combine(folder, "report-(2).txt.plf"), renameFile(Path.Combine(folder, "report-(1).txt.plf")));
                // A .plf name without an inner extension is numbered before its one extension.
                File.WriteAllText(Path.Combine(folder, "notes.plf"), "");
                Assert.Equal(Path.Combine(folder, "notes-(1).plf"), renameFile(Path.Combine(folder, "notes.plf")));
            }

            string guid = Guid.NewGuid().ToString("N");
            // For "<Id>12</Id><Path>/Shared/doc.txt.<guid></Path>", the guid after the name moves
            // to the front, then comes the id 12, then the bare name doc.txt. The folder is
            // dropped.
            string fileName = Operations.fileIdtoFileName("<Id>12</Id><Path>/Shared/doc.txt." + guid + "</Path>");
            Assert.Equal(guid + ".12.doc.txt", fileName);
            // fileIdNameToFileName strips the guid and id prefix to give back doc.txt.
            Assert.Equal("doc.txt", Operations.fileIdNameToFileName(fileName));
            // A path with no guid suffix still maps back to doc.txt.
            Assert.Equal("doc.txt", Operations.fileIdNameToFileName(Operations.fileIdtoFileName("<Id>12</Id><Path>/doc.txt</Path>")));
        }
    }
}
