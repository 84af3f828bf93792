/*
 * Runs the OwnCloudDataStore client against an in-process OwnCloudServer. Every test repeats for
 * both versions in Versions. Each run starts a fresh server on a free loopback port with two
 * accounts, the first of them in the admin group, and its using block shuts the server down.
 * Access starts from GetAuthenticator, whose session backs the data store, sharing and
 * administration views obtained from it; disposing or invalidating that session ends them all.
 * Files are named by full path when they are created and are then addressed by the id the store
 * assigns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AltaZa.DataStore;
using AltaZa.DataStore.OwnCloud;
using Stubs;
using Xunit;

namespace AltaZa.Tests
{
    /// <summary>
    /// The ownCloud client against the stand-in server (stubs/OwnCloudServer), started in-process
    /// once per server version whose client classes differ.
    /// </summary>
    public class OwnCloudTests
    {
        private static readonly string[] Versions = { "4.5.7", "5.0.6" };

        private static OwnCloudServer StartServer(string version, out string url)
        {
            int port = LoopbackPort.Free();
            // Each account string is user, password and an optional group, separated by colons;
            // the admin test later reads the first account's group back as admin.
            var server = new OwnCloudServer(port, version, new[] { "alice:secret:admin", "bob:secret" });
            server.Start();
            url = "http://127.0.0.1:" + port;
            return server;
        }

        /// <summary>
        /// Returns the FileId the store has set on the metadata by the time the stream is closed;
        /// the name is a full path such as /docs/report.txt.
        /// </summary>
        private static string Upload(DataStore.DataStore store, string name, byte[] bytes)
        {
            var metadata = new FileMetadata { Name = name, ContentType = "application/octet-stream", SizeInBytes = bytes.Length };
            using (var stream = store.CreateNewFile(metadata))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            return metadata.FileId;
        }

        private static byte[] Download(DataStore.DataStore store, string fileId)
        {
            using (var stream = store.OpenFileForReading(fileId))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void LogsInReLogsInAndLogsOut()
        {
            foreach (var version in Versions)
            {
                string url;
                using (StartServer(version, out url))
                {
                    // The server version can be read without logging in.
                    Assert.Equal(version, OwnCloudDataStore.ReadServerVersion(url));
                    Assert.Throws<DataStoreAuthorizationException>(() => OwnCloudDataStore.GetAuthenticator(url, "alice", "wrong"));

                    var auth = OwnCloudDataStore.GetAuthenticator(url, "alice", "secret");
                    // The store is used through IFolderAware, so it must implement that interface
                    // or the cast throws.
                    var store = (IFolderAware)OwnCloudDataStore.GetDataStore(auth);
                    store.CreateNewFolder("/before");
                    // ReLogin renews the session under the same authenticator, and the store keeps
                    // working with it, as the folder created afterwards shows.
                    auth.ReLogin();
                    store.CreateNewFolder("/after");
                    // The root listing comes back sorted by name, not by creation order.
                    Assert.Equal(new[] { "/after", "/before" }, store.ReadRootFolderContent().Select(m => m.Name));

                    auth.Dispose();
                    // Disposing the authenticator makes later calls on its store throw
                    // InvalidOperationException.
                    Assert.Throws<InvalidOperationException>(() => store.ReadRootFolderContent());
                }
            }
        }

        [Fact]
        public void KeepsFoldersAndFilesAndCountsStorage()
        {
            foreach (var version in Versions)
            {
                string url;
                using (StartServer(version, out url))
                using (var auth = OwnCloudDataStore.GetAuthenticator(url, "alice", "secret"))
                {
                    var store = OwnCloudDataStore.GetDataStore(auth);
                    var folders = (IFolderAware)store;
                    // SupportedMethod advertises folder reading but not a flat listing of all
                    // files, so callers walk folders instead.
                    Assert.Contains(DataStoreMethod.ReadFolderContent, store.SupportedMethod);
                    Assert.DoesNotContain(DataStoreMethod.ReadAllFileMetadata, store.SupportedMethod);
                    var before = store.GetStorageSpace();

                    string folderId = folders.CreateNewFolder("/docs");
                    var bytes = Encoding.UTF8.GetBytes("report of " + version);
                    string fileId = Upload(store, "/docs/report.txt", bytes);
                    Upload(store, "/top.txt", new byte[3]);
                    // The displayable form of an id is digits only.
                    Assert.Matches("^[0-9]+$", OwnCloudDataStore.ConvertFileOrFolderIdToDisplayableId(fileId));

                    var after = store.GetStorageSpace();
                    Assert.Equal(before.AllocatedPlusUnallocatedInBytes, after.AllocatedPlusUnallocatedInBytes);
                    // Free space drops by exactly the bytes uploaded, while the total stays the
                    // same.
                    Assert.Equal(before.UnallocatedInBytes - bytes.Length - 3, after.UnallocatedInBytes);

                    // The ResourceType filter splits the root into folders and files; names come
                    // back as full paths.
                    Assert.Equal(new[] { "/docs" }, folders.ReadRootFolderContent(ResourceType.Folder).Select(m => m.Name));
                    Assert.Equal(new[] { "/top.txt" }, folders.ReadRootFolderContent(ResourceType.File).Select(m => m.Name));
                    // The server escapes a space in the folder's breadcrumb link.
                    Assert.Empty(folders.ReadFolderContent(folders.CreateNewFolder("/my docs")));
                    var listed = folders.ReadFolderContent(folderId).Single();
                    Assert.Equal("/docs/report.txt", listed.Name);
                    Assert.Equal(fileId, listed.FileId);
                    Assert.Equal(bytes.Length, listed.SizeInBytes);
                    // The modification time is reported in local time and falls within a minute of
                    // the test's clock.
                    Assert.InRange(listed.ServerSideModificationDateInLocalTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                    Assert.Equal(bytes, Download(store, listed.FileId));

                    folders.DeleteFileOrFolder(fileId);
                    Assert.Empty(folders.ReadFolderContent(folderId));
                    Assert.Throws<DataStoreFileNotFoundException>(() => store.OpenFileForReading(fileId));
                    // A second delete of the same file is refused with DataStoreException, which
                    // the test does not narrow to not-found.
                    Assert.Throws<DataStoreException>(() => folders.DeleteFileOrFolder(fileId));
                    folders.DeleteFileOrFolder(folderId);
                    // Once the folder is deleted, reading it reports not found.
                    Assert.Throws<DataStoreFileNotFoundException>(() => folders.ReadFolderContent(folderId));
                }
            }
        }

        [Fact]
        public void SharesWithAnotherUser()
        {
            foreach (var version in Versions)
            {
                string url;
                using (StartServer(version, out url))
                using (var alice = OwnCloudDataStore.GetAuthenticator(url, "alice", "secret"))
                using (var bob = OwnCloudDataStore.GetAuthenticator(url, "bob", "secret"))
                {
                    // Both accounts are logged in at once on the same server, each with its own
                    // authenticator and store.
                    var aliceStore = OwnCloudDataStore.GetDataStore(alice);
                    var aliceSharing = (ISharable)aliceStore;
                    var bobStore = OwnCloudDataStore.GetDataStore(bob);
                    var bobFolders = (IFolderAware)bobStore;
                    var bytes = Encoding.UTF8.GetBytes("plan");
                    string fileId = Upload(aliceStore, "/plan.txt", bytes);
                    string folderId = ((IFolderAware)aliceStore).CreateNewFolder("/team");

                    // Party search takes a name prefix; the upper-case prefix still finds the
                    // lower-case user name, and exactly one party matches.
                    var bobParty = aliceSharing.ReadAllowedSharingPartyInfo("B").Single();
                    Assert.Equal(SharingType.User, bobParty.SharingType);
                    Assert.Equal("bob", bobParty.SharingPartyName);
                    // The other prefix yields a single party and it is a group; the calling
                    // account is not among the matches.
                    Assert.Equal(SharingType.Group, aliceSharing.ReadAllowedSharingPartyInfo("a").Single().SharingType);

                    aliceSharing.EnableFileOrFolderSharing(fileId, bobParty, SharingPermission.AllowRead);
                    // Sharing the same item with the same party twice is refused.
                    Assert.Throws<DataStoreException>(() => aliceSharing.EnableFileOrFolderSharing(fileId, bobParty, SharingPermission.AllowRead));
                    aliceSharing.EnableFileOrFolderSharing(folderId, bobParty, SharingPermission.AllowCreate);
                    // Read access comes with any folder share: asking for AllowCreate alone is
                    // stored as AllowRead | AllowCreate.
                    Assert.Equal(SharingPermission.AllowRead | SharingPermission.AllowCreate, aliceSharing.ReadSharedFileOrFolderInfo(folderId).Single().SharingPermission);

                    // Received items appear under a single /Shared folder in the recipient's root.
                    var shared = bobFolders.ReadRootFolderContent(ResourceType.Folder).Single();
                    Assert.Equal("/Shared", shared.Name);
                    var received = bobFolders.ReadFolderContent(shared.FileId, ResourceType.File).Single();
                    Assert.Equal("/Shared/plan.txt", received.Name);
                    // The raw ids of the two accounts are compared through their displayable
                    // forms, which match.
                    Assert.Equal(OwnCloudDataStore.ConvertFileOrFolderIdToDisplayableId(fileId), OwnCloudDataStore.ConvertFileOrFolderIdToDisplayableId(received.FileId));
                    Assert.Equal(bytes, Download(bobStore, received.FileId));
                    // Seen from the recipient's side, the share info names the sharer as owner.
                    var owner = ((ISharable)bobStore).ReadSharedFileOrFolderInfo(received.FileId).Single();
                    Assert.True(owner.SharingPartyIsOwner);
                    Assert.Equal("alice", owner.SharingPartyInfo.SharingPartyName);

                    // Asking for the full folder permission set on a file is narrowed to the full
                    // file set.
                    aliceSharing.ChangeFileOrFolderSharingPermission(fileId, bobParty, SharingPermission.AllowAllForFolderSharing);
                    var info = aliceSharing.ReadSharedFileOrFolderInfo(fileId).Single();
                    Assert.False(info.SharingPartyIsOwner);
                    Assert.Equal("bob", info.SharingPartyInfo.SharingPartyName);
                    Assert.Equal(SharingPermission.AllowAllForFileSharing, info.SharingPermission);

                    // When the recipient deletes a received file, it only drops out of the
                    // recipient's /Shared view; the shared folder stays and the sharer's copy
                    // still downloads.
                    bobFolders.DeleteFileOrFolder(received.FileId);
                    Assert.Equal(new[] { "/Shared/team" }, bobFolders.ReadFolderContent(shared.FileId).Select(m => m.Name));
                    Assert.Equal(bytes, Download(aliceStore, fileId));

                    // After disabling, no share info remains, and disabling again is refused.
                    aliceSharing.DisableFileOrFolderSharing(fileId, bobParty);
                    Assert.Empty(aliceSharing.ReadSharedFileOrFolderInfo(fileId));
                    Assert.Throws<DataStoreException>(() => aliceSharing.DisableFileOrFolderSharing(fileId, bobParty));
                }
            }
        }

        [Fact]
        public void ChangesPersonalSettings()
        {
            foreach (var version in Versions)
            {
                string url;
                using (StartServer(version, out url))
                using (var auth = OwnCloudDataStore.GetAuthenticator(url, "bob", "secret"))
                {
                    // The personal settings view works through the logged-in session.
                    var settings = OwnCloudDataStore.GetDataStoreAdministration(auth);
                    settings.SetPersonalEmailAddress("bob@example.com");
                    Assert.Equal("bob@example.com", settings.ReadPersonalSettings().EmailAddress);
                    // An address made only of whitespace is refused.
                    Assert.Throws<DataStoreException>(() => settings.SetPersonalEmailAddress(" "));

                    // Changing the password needs the current one; a wrong one is an authorization
                    // failure.
                    Assert.Throws<DataStoreAuthorizationException>(() => settings.ChangePersonalPassword("wrong", "new"));
                    settings.ChangePersonalPassword("secret", "new");
                    // The authenticator still holds the old password, so logging in again with it
                    // fails, while a fresh login with the new password succeeds.
                    Assert.Throws<DataStoreAuthorizationException>(() => auth.ReLogin());
                    OwnCloudDataStore.GetAuthenticator(url, "bob", "new").Dispose();

                    // This administration view needs only the server URL and no login.
                    var anonymous = OwnCloudDataStore.GetDataStoreAdministration(url);
                    if (version == "4.5.7")
                    {
                        // 4.5.x asks for the reset mail over https only.
                        Assert.Throws<ArgumentException>(() => anonymous.ReadLinkForResettingPassword("bob"));
                        // continue skips the remaining checks for this version; the using blocks
                        // still dispose the session and the server.
                        continue;
                    }
                    // On 5.0.6 the request for a known user succeeds, while an unknown name is
                    // refused.
                    anonymous.ReadLinkForResettingPassword("bob");
                    Assert.Throws<DataStoreException>(() => anonymous.ReadLinkForResettingPassword("nobody"));
                }
            }
        }

        [Fact]
        public void AdministersUsersOn5()
        {
            string url;
            using (StartServer("5.0.6", out url))
            using (var auth = OwnCloudDataStore.GetAuthenticator(url, "alice", "secret"))
            {
                // The administrator view is built from both the session and the URL.
                var admin = OwnCloudDataStore.GetDataStoreAdministratorAdministration(auth, url);
                var alice = admin.ReadUsers().Single(user => user.UserName == "alice");
                Assert.Equal(new[] { "admin" }, alice.UserGroup);
                // The admin account's quota reads back as −1 rather than a byte count.
                Assert.Equal(-1, alice.QuotaInBytes);

                admin.CreateUser("carol", "pw", new[] { "staff", "ops" });
                Assert.Throws<DataStoreException>(() => admin.CreateUser("carol", "pw"));
                // Groups named at creation join the group list, which is returned sorted.
                Assert.Equal(new[] { "admin", "ops", "staff" }, admin.ReadUserGroups());
                // The new user is already in staff, so toggling removes that membership, and staff
                // then drops out of the group list.
                admin.ToggleOrCreateNewUserGroup("carol", "staff");
                admin.ChangeUserQuota("carol", 1024 * 1024);
                var carol = admin.ReadUsers().Single(user => user.UserName == "carol");
                Assert.Equal(new[] { "ops" }, carol.UserGroup);
                Assert.Equal(1024 * 1024, carol.QuotaInBytes);
                Assert.Equal(new[] { "admin", "ops" }, admin.ReadUserGroups());

                admin.ChangeUserPassword("carol", "pw2");
                var carolAuth = OwnCloudDataStore.GetAuthenticator(url, "carol", "pw2");
                var carolStore = OwnCloudDataStore.GetDataStore(carolAuth);
                // The new 1 MiB quota shows up as the user's total storage, and a 2 MiB upload is
                // refused as too large.
                Assert.Equal(1024 * 1024, carolStore.GetStorageSpace().AllocatedPlusUnallocatedInBytes);
                Assert.Throws<DataStoreInsufficientStorageSpaceException>(() => Upload(carolStore, "/big.bin", new byte[2 * 1024 * 1024]));

                // The same administrator view built on a non-admin session lists no users and
                // cannot delete one.
                var carolAdmin = OwnCloudDataStore.GetDataStoreAdministratorAdministration(carolAuth, url);
                Assert.Empty(carolAdmin.ReadUsers());
                Assert.Throws<DataStoreException>(() => carolAdmin.DeleteUser("bob"));

                // After the deletion the user list is sorted by name; the deleted user's open
                // session is refused, and a new login fails too.
                admin.DeleteUser("carol");
                Assert.Equal(new[] { "alice", "bob" }, admin.ReadUsers().Select(user => user.UserName));
                Assert.Throws<DataStoreAuthorizationException>(() => ((IFolderAware)carolStore).CreateNewFolder("/x"));
                Assert.Throws<DataStoreAuthorizationException>(() => OwnCloudDataStore.GetAuthenticator(url, "carol", "pw2"));
            }
        }
    }
}
