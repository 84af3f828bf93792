/*
 * Runs the data store, folder and sharing contracts against an ownCloud server. Each call becomes
 * one request object and, where a result is needed, a matching response object that the request
 * fills in during Send. Every implemented operation first checks the authenticator's login state,
 * then passes its cookie and base URL; most also pass its request token. File creation is
 * deferred: the caller writes content to the returned stream, and the upload sits in the callback
 * handed to CallbackOnCloseStream, which writes the new ID back into the caller's metadata. The
 * methods absent from SupportedMethodList throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using AltaZa.Util.IO;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcDataStorev4_5_7 : DataStore, IFolderAware, ISharable
    {
        /// <summary>
        /// The authenticator is kept for the store's lifetime, and every request reads its Cookie,
        /// RequestToken and BaseUrl at call time, so values refreshed on it apply to later calls.
        /// </summary>
        public OcDataStorev4_5_7(OwnCloudAuthenticator authenticator)
        {
            Authenticator = authenticator;
        }

        /// <summary>
        /// Checks run in order: login state, then that no FileId is set, then that Name,
        /// ContentType and SizeInBytes are present. Any failure throws before a request is built.
        /// </summary>
        public override System.IO.Stream CreateNewFile(FileMetadata metadata)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            ValidateFileIdNotAvailable(metadata);
            ValidateFileMetadataArgumentsAvailable(metadata, ValidateName, ValidateContentType, ValidateSizeInBytes);

            // The request is built now; its ContentStream is the target for the bytes the caller
            // writes.
            var createNewFileRequest = new OcCreateNewFileRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, metadata);
            // Nothing is sent when this method returns: the send sits in the delegate given to
            // CallbackOnCloseStream, so metadata.FileId stays unset until the caller closes the
            // returned stream.
            return new CallbackOnCloseStream(
                new NonClosingWrapperStream(
                    createNewFileRequest.ContentStream
                ),
                null,
                delegate
                {
                    var resp = new OcCreateNewFileResponsev4_5_7();
                    createNewFileRequest.Send(resp);
                    // The ID is written into the caller's own metadata object, so the caller
                    // learns it only through the reference it passed in.
                    metadata.FileId = resp.FileId;
                }
            );
        }

        /// <summary>
        /// Returns the ID the response reports for the new folder after Send.
        /// </summary>
        public string CreateNewFolder(string folderPath)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcCreateNewFolderRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, folderPath);
            var resp = new OcCreateNewFolderResponsev4_5_7();
            req.Send(resp);
            return resp.FolderId;
        }

        /// <summary>
        /// Sends the read request at once and returns the stream the response holds, rather than a
        /// copy of the content.
        /// </summary>
        public override System.IO.Stream OpenFileForReading(string fileId)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcReadFileContentRequestv4_5_7(Authenticator.Cookie, Authenticator.BaseUrl, fileId);
            var resp = new OcReadFileContentResponsev4_5_7();
            req.Send(resp);
            return resp.ContentStream;
        }

        /// <summary>
        /// Uses the same request type as ReadFolderContent but builds it without a folder ID.
        /// </summary>
        public IEnumerable<FileMetadata> ReadRootFolderContent()
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcReadFolderContentRequestv4_5_7(Authenticator.Cookie, Authenticator.BaseUrl);
            var resp = new OcReadFolderContentResponsev4_5_7();
            req.Send(resp);
            return resp.Metadatas;
        }

        public IEnumerable<FileMetadata> ReadFolderContent(string folderId)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcReadFolderContentRequestv4_5_7(Authenticator.Cookie, Authenticator.BaseUrl, folderId);
            var resp = new OcReadFolderContentResponsev4_5_7();
            req.Send(resp);
            return resp.Metadatas;
        }

        /// <summary>
        /// Metadata queries, metadata updates, updating a file in place and bulk deletes all throw
        /// NotSupportedException here, and none of them appears in SupportedMethodList.
        /// </summary>
        public override IEnumerable<FileMetadata> ReadAllFileMetadata()
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<FileMetadata> ReadFileMetadata(DateTime notBeforeDateInLocalTime)
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<FileMetadata> ReadFileMetadata(IEnumerable<string> fileIds)
        {
            throw new NotSupportedException();
        }

        public override void UpdateFileMetadata(FileMetadata metadata)
        {
            throw new NotSupportedException();
        }

        public override System.IO.Stream OpenFileForUpdating(FileMetadata metadata)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Send is called with no response object, so nothing from the reply is read back.
        /// </summary>
        public void DeleteFileOrFolder(string fileOrFolderId)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            new OcDeleteFileOrFolderRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId).Send();
        }

        public override void DeleteFile(IEnumerable<string> fileIds)
        {
            throw new NotSupportedException();
        }

        public override void DeleteAllFiles()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The quota request carries no request token; the result is the StorageSpaceInfo the
        /// response builds.
        /// </summary>
        public override StorageSpaceInfo GetStorageSpace()
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcReadStorageQuotaInfoRequestv4_5_7(Authenticator.Cookie, Authenticator.BaseUrl);
            var resp = new OcReadStorageQuotaInfoResponsev4_5_7();
            req.Send(resp);
            return resp.StorageSpaceInfo;
        }

        /// <summary>
        /// Enable, disable and change-permission each send one request with no response object, so
        /// the caller gets no confirmation value.
        /// </summary>
        public void EnableFileOrFolderSharing(string fileOrFolderId, SharingPartyInfo sharedWithParty, SharingPermission permission)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            new OcEnableFileOrFolderSharingRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId, sharedWithParty, permission).Send();
        }

        public void DisableFileOrFolderSharing(string fileOrFolderId, SharingPartyInfo sharedWithParty)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            new OcDisableFileOrFolderSharingRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId, sharedWithParty).Send();
        }

        public void ChangeFileOrFolderSharingPermission(string fileOrFolderId, SharingPartyInfo sharedWithParty, SharingPermission permission)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            new OcChangeFileOrFolderSharingPermissionRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId, sharedWithParty, permission).Send();
        }

        /// <summary>
        /// Returns the share entries the response parsed for this file or folder ID.
        /// </summary>
        public IEnumerable<SharingFileOrFolderInfo> ReadSharedFileOrFolderInfo(string fileOrFolderId)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcReadSharingFileOrFolderInfoRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId);
            var resp = new OcReadSharingFileOrFolderInfoResponsev4_5_7();
            req.Send(resp);
            return resp.SharingFileOrFolderInfos;
        }

        /// <summary>
        /// Only the prefix-filtered overload is implemented; this unfiltered form is not in
        /// SupportedMethodList.
        /// </summary>
        public IEnumerable<SharingPartyInfo> ReadAllowedSharingPartyInfo()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<SharingPartyInfo> ReadAllowedSharingPartyInfo(string partyNameThatBeginsWith)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();

            var req = new OcReadSharingPartyInfoRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, partyNameThatBeginsWith);
            var resp = new OcReadSharingPartyInfoResponsev4_5_7();
            req.Send(resp);
            return resp.SharingPartyInfos;
        }

        /// <summary>
        /// Callers can test this list before calling, to avoid the NotSupportedException thrown by
        /// unlisted methods.
        /// </summary>
        public override IEnumerable<DataStoreMethod> SupportedMethod
        {
            get { return SupportedMethodList; }
        }

        /// <summary>
        /// Creation rejects metadata that already carries a FileId, because the ID is taken from
        /// the create response.
        /// </summary>
        private static void ValidateFileIdNotAvailable(FileMetadata metadata)
        {
            if (metadata.FileIdAvailable)
            {
                throw new ArgumentException("FileId should not be provided");
            }
        }

        /// <summary>
        /// Runs the checks in the order given, so the first missing field is the one reported; with
        /// no validators it does nothing.
        /// </summary>
        private static void ValidateFileMetadataArgumentsAvailable(FileMetadata metadata, params ValidateFileMetadata[] validators)
        {
            foreach (var validator in validators)
            {
                validator(metadata);
            }
        }

        private OwnCloudAuthenticator Authenticator { get; set; }

        /// <summary>
        /// Twelve entries, one for each method here that does not throw NotSupportedException;
        /// implementing or dropping an operation means editing this list to match.
        /// </summary>
        private static readonly DataStoreMethod[] SupportedMethodList = new[]
            {
                DataStoreMethod.CreateNewFile,
                DataStoreMethod.OpenFileForReading,
                DataStoreMethod.GetStorageSpace,
                DataStoreMethod.CreateNewFolder,
                DataStoreMethod.ReadRootFolderContent,
                DataStoreMethod.ReadFolderContent,
                DataStoreMethod.DeleteFileOrFolder,
                DataStoreMethod.EnableFileOrFolderSharing,
                DataStoreMethod.DisableFileOrFolderSharing,
                DataStoreMethod.ChangeFileOrFolderSharingPermission,
                DataStoreMethod.ReadSharedFileOrFolderInfo,
                DataStoreMethod.ReadAllowedSharingPartyInfo_ByPartyNameThatBeginsWith,
            };

        /// <summary>
        /// The signature shared by the field checks below; each one throws ArgumentException naming
        /// the field it requires.
        /// </summary>
        private delegate void ValidateFileMetadata(FileMetadata metadata);

        /// <summary>
        /// Tests the FileIdAvailable flag rather than the ID's value.
        /// </summary>
        private static readonly ValidateFileMetadata ValidateFileId = delegate(FileMetadata metadata)
        {
            if (!metadata.FileIdAvailable)
            {
                throw new ArgumentException("FileMetadata.FileId must be provided");
            }
        };

        /// <summary>
        /// Required by CreateNewFile.
        /// </summary>
        private static readonly ValidateFileMetadata ValidateName = delegate(FileMetadata metadata)
        {
            if (!metadata.NameAvailable)
            {
                throw new ArgumentException("FileMetadata.Name must be provided");
            }
        };

        private static readonly ValidateFileMetadata ValidateClientSideCreationDateInLocalTime = delegate(FileMetadata metadata)
        {
            if (!metadata.ClientSideCreationDateInLocalTimeAvailable)
            {
                throw new ArgumentException("FileMetadata.ClientSideCreationDateInLocalTime must be provided");
            }
        };

        private static readonly ValidateFileMetadata ValidateClientSideModificationDateInLocalTime = delegate(FileMetadata metadata)
        {
            if (!metadata.ClientSideModificationDateInLocalTimeAvailable)
            {
                throw new ArgumentException("FileMetadata.ClientSideModificationDateInLocalTime must be provided");
            }
        };

        /// <summary>
        /// Required by CreateNewFile.
        /// </summary>
        private static readonly ValidateFileMetadata ValidateContentType = delegate(FileMetadata metadata)
        {
            if (!metadata.ContentTypeAvailable)
            {
                throw new ArgumentException("FileMetadata.ContentType must be provided");
            }
        };

        /// <summary>
        /// Required by CreateNewFile.
        /// </summary>
        private static readonly ValidateFileMetadata ValidateSizeInBytes = delegate(FileMetadata metadata)
        {
            if (!metadata.SizeInBytesAvailable)
            {
                throw new ArgumentException("FileMetadata.SizeInBytes must be provided");
            }
        };
    }
}
