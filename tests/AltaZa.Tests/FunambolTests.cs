/*
 * Exercises FunambolDataStore end to end against an in-process FunambolServer listening on a free
 * loopback port. xUnit builds a new instance of the class for every test, so each test gets its
 * own server with one user and a 1000-byte quota, and Dispose stops that server again. A store
 * opens its session in its constructor. The Upload and Download helpers stream bytes through
 * CreateNewFile and OpenFileForReading. They rely on the store writing the new FileId into the
 * passed metadata by the time the write stream is closed. The tests cover login and logout, lookup
 * by id, paging, updates, deletion, quota and change tracking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AltaZa.DataStore;
using AltaZa.DataStore.Funambol;
using Stubs;
using Xunit;

namespace AltaZa.Tests
{
    /// <summary>
    /// FunambolDataStore against the in-process Funambol stand-in (one server per test).
    /// </summary>
    public class FunambolTests : IDisposable
    {
        private const string Password = "p&ss w";
        private readonly FunambolServer _server;
        private readonly Uri _uri;

        public FunambolTests()
        {
            int port = LoopbackPort.Free();
            _uri = new Uri("http://127.0.0.1:" + port);
            // The last argument is the quota in bytes: the tests read it back as a total storage
            // space of 1000.
            _server = new FunambolServer(port, new Dictionary<string, string> { { "alice", Password } }, 1000).Start();
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Each call opens a new session; construction throws DataStoreAuthorizationException on a
        /// bad password, as the first test shows.
        /// </summary>
        private FunambolDataStore Login()
        {
            return new FunambolDataStore(_uri, "alice", Password);
        }

        /// <summary>
        /// SizeInBytes must be set before any byte is written, because the size is checked against
        /// the quota when the file is created; the quota test has 601 bytes refused with nothing
        /// written. Returns the same metadata object, whose FileId the store has filled in by then.
        /// </summary>
        private static FileMetadata Upload(FunambolDataStore store, string name, string contentType, byte[] content)
        {
            var metadata = new FileMetadata { Name = name, ContentType = contentType, SizeInBytes = content.Length };
            using (var stream = store.CreateNewFile(metadata))
            {
                stream.Write(content, 0, content.Length);
            }
            return metadata;
        }

        /// <summary>
        /// Copies the whole read stream into memory so the tests can compare plain byte arrays.
        /// </summary>
        private static byte[] Download(FunambolDataStore store, string fileId)
        {
            using (var stream = store.OpenFileForReading(fileId))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void LoginNeedsThePasswordAndLogoutEndsTheSession()
        {
            // A prefix of the right password is refused as soon as the store is constructed.
            Assert.Throws<DataStoreAuthorizationException>(() => new FunambolDataStore(_uri, "alice", "p&ss"));

            var store = Login();
            Assert.Equal(1000, store.GetStorageSpace().AllocatedPlusUnallocatedInBytes);
            store.Dispose();

            // After Dispose, listing fails with InvalidOperationException rather than an
            // authorization error.
            Assert.Throws<InvalidOperationException>(() => store.ReadAllFileMetadata());
            // Storage space is asked without a client-side check: the server refuses the ended session.
            Assert.Throws<DataStoreAuthorizationException>(() => store.GetStorageSpace());
            // Logout runs once only; a second one would be refused by the server.
            store.Dispose();
        }

        [Fact]
        public void UploadedFilesAreFoundByIdAndDownloadWithTheirBytes()
        {
            using (var store = Login())
            {
                // A local-kind creation time is uploaded so that the metadata read further down
                // can check it comes back unchanged.
                var created = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Local);
                var text = new FileMetadata { Name = "a.txt", ContentType = "text/plain", SizeInBytes = 5, ClientSideCreationDateInLocalTime = created };
                using (var stream = store.CreateNewFile(text))
                {
                    stream.Write(Encoding.UTF8.GetBytes("hello"), 0, 5);
                }
                var picture = Upload(store, "b.jpg", "image/JPEG", new byte[] { 1, 2, 3 });

                // Two uploads in one session get distinct ids.
                Assert.NotEqual(text.FileId, picture.FileId);
                Assert.Equal(new byte[] { 1, 2, 3 }, Download(store, picture.FileId));
                Assert.Equal("hello", Encoding.UTF8.GetString(Download(store, text.FileId)));

                // Results come grouped by type (file, picture, video), not in the order asked.
                var found = store.ReadFileMetadata(picture.FileId, text.FileId).ToList();
                // The text file comes first, although its id was asked for second.
                Assert.Equal(new[] { text.FileId, picture.FileId }, found.Select(m => m.FileId));
                Assert.Equal("a.txt", found[0].Name);
                Assert.Equal(5, found[0].SizeInBytes);
                Assert.Equal(created, found[0].ClientSideCreationDateInLocalTime);

                // NotFoundFileIds names exactly the id that was missing.
                var e = Assert.Throws<DataStoreFileNotFoundException>(() => store.OpenFileForReading("999"));
                Assert.Equal(new[] { "999" }, e.NotFoundFileIds);
                // One unknown id makes the whole batch lookup fail, even though the other id
                // exists.
                Assert.Throws<DataStoreFileNotFoundException>(() => store.ReadFileMetadata(text.FileId, "999"));
            }
        }

        [Fact]
        public void ListingPagesThroughEveryFileAndFiltersByDate()
        {
            using (var store = Login())
            {
                for (int i = 0; i < 50; i++)
                {
                    Upload(store, "f" + i, "text/plain", new byte[1]);
                }
                // The pauses place since strictly between the first 50 uploads and the two late
                // ones, so the clock's resolution cannot blur the date filter.
                Thread.Sleep(100);
                var since = DateTime.Now;
                Thread.Sleep(100);
                Upload(store, "late.mp4", "video/mp4", new byte[1]);
                Upload(store, "late.txt", "text/plain", new byte[1]);

                // 51 files take two pages, then the video.
                var all = store.ReadAllFileMetadata().Select(m => m.FileId).ToList();
                // The distinct count catches a file repeated across a page boundary; the plain
                // count catches one that was dropped.
                Assert.Equal(52, all.Distinct().Count());
                Assert.Equal(52, all.Count);

                // Only the two late files match. The text file comes before the video although it
                // was uploaded after it, which follows the type grouping.
                Assert.Equal(new[] { "late.txt", "late.mp4" }, store.ReadFileMetadata(since).Select(m => m.Name));
            }
        }

        [Fact]
        public void MetadataUpdatesAndContentIsReplaced()
        {
            using (var store = Login())
            {
                var picture = Upload(store, "b.png", "image/png", Encoding.UTF8.GetBytes("old"));

                // The update carries only FileId and Name; the size read back stays 3, so fields
                // left unset do not overwrite stored ones.
                store.UpdateFileMetadata(new FileMetadata { FileId = picture.FileId, Name = "renamed.png" });
                var read = store.ReadFileMetadata(picture.FileId).Single();
                Assert.Equal("renamed.png", read.Name);
                Assert.Equal(3, read.SizeInBytes);

                // Replacing content declares the new size up front, like a new upload; both the
                // bytes and the stored size follow it.
                using (var stream = store.OpenFileForUpdating(new FileMetadata { FileId = picture.FileId, SizeInBytes = 7 }))
                {
                    stream.Write(Encoding.UTF8.GetBytes("new one"), 0, 7);
                }
                Assert.Equal("new one", Encoding.UTF8.GetString(Download(store, picture.FileId)));
                Assert.Equal(7, store.ReadFileMetadata(picture.FileId).Single().SizeInBytes);

                Assert.Throws<DataStoreFileNotFoundException>(() => store.UpdateFileMetadata(new FileMetadata { FileId = "999", Name = "x" }));
            }
        }

        [Fact]
        public void FilesAreDeletedByIdOrAllAtOnce()
        {
            using (var store = Login())
            {
                var a = Upload(store, "a.txt", "text/plain", new byte[10]);
                var b = Upload(store, "b.jpg", "image/jpeg", new byte[10]);
                var c = Upload(store, "c.avi", "video/avi", new byte[10]);

                // DeleteFile takes several ids in one call and leaves the remaining file listed.
                store.DeleteFile(a.FileId, b.FileId);
                Assert.Equal(new[] { c.FileId }, store.ReadAllFileMetadata().Select(m => m.FileId));
                Assert.Throws<DataStoreFileNotFoundException>(() => store.ReadFileMetadata(a.FileId));

                store.DeleteAllFiles();
                Assert.Empty(store.ReadAllFileMetadata());
                // Deleting everything returns the whole 1000-byte quota to free space.
                Assert.Equal(1000, store.GetStorageSpace().UnallocatedInBytes);
            }
        }

        [Fact]
        public void StorageSpaceShrinksAndAnUploadPastTheQuotaIsRefused()
        {
            using (var store = Login())
            {
                Upload(store, "a.txt", "text/plain", new byte[400]);
                var space = store.GetStorageSpace();
                Assert.Equal(1000, space.AllocatedPlusUnallocatedInBytes);
                // 1000 total minus the 400 uploaded leaves 600 bytes free.
                Assert.Equal(600, space.UnallocatedInBytes);

                // 601 is one byte over the free 600; the refusal comes from CreateNewFile itself,
                // before any stream is returned.
                Assert.Throws<DataStoreInsufficientStorageSpaceException>(
                    () => store.CreateNewFile(new FileMetadata { Name = "b.txt", ContentType = "text/plain", SizeInBytes = 601 }));
            }
        }

        [Fact]
        public void ChangesAreReportedSinceTheSyncToken()
        {
            using (var store = Login())
            {
                var a = Upload(store, "a.txt", "text/plain", new byte[1]);
                var b = Upload(store, "b.gif", "image/gif", new byte[1]);

                // A null token asks for every change from the start; the call replaces it through
                // ref with a token for the next call.
                string token = null;
                var changes = store.RetrieveFileChanges(ref token).Select(c => c.ChangesMade + " " + c.FileId);
                // Each upload is reported as New, in upload order.
                Assert.Equal(new[] { "New " + a.FileId, "New " + b.FileId }, changes);
                string first = token;

                store.UpdateFileMetadata(new FileMetadata { FileId = a.FileId, Name = "x.txt" });
                store.DeleteFile(b.FileId);
                changes = store.RetrieveFileChanges(ref token).Select(c => c.ChangesMade + " " + c.FileId);
                // Only changes made after the first token appear: the rename as Updated and the
                // removal as Deleted.
                Assert.Equal(new[] { "Updated " + a.FileId, "Deleted " + b.FileId }, changes);
                Assert.NotEqual(first, token);

                string last = token;
                // With nothing new, the list is empty and the token is left as it was.
                Assert.Empty(store.RetrieveFileChanges(ref token));
                Assert.Equal(last, token);
            }
        }
    }
}
