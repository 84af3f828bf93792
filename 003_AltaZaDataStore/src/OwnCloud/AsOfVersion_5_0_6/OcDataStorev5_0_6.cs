/*
 * Implements the data store contract for a 5.0.6 server by pairing 5.0.6 request classes, which
 * carry the URLs, with 4.5.7 response classes, which parse the replies. Each working operation
 * first checks that the authenticator is logged in. It then builds one request from the
 * authenticator's cookie container, request token and base URL, sends it, and returns what the
 * response object collected. File creation differs: it hands back a stream for the caller to
 * write, and the upload request is sent by a callback when that stream is closed. Operations not
 * offered here throw NotSupportedException, and SupportedMethod lists the ones that work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using AltaZa.Util.IO;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
   internal class OcDataStorev5_0_6 : DataStore, IFolderAware, ISharable
   {
      public OcDataStorev5_0_6(OwnCloudAuthenticator authenticator)
      {
         // The authenticator holds the login state and the values every request needs. Its
         // properties are read again on each call rather than copied here.
         Authenticator = authenticator;
      }
      
      public override Stream CreateNewFile(FileMetadata metadata)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
         // The login check comes first, so a missing login is reported before argument errors. An
         // already set FileId is rejected because the id is filled in from the server's reply.
         ValidateFileIdNotAvailable(metadata);
         // Name, ContentType and SizeInBytes must all be present, and the first missing one throws
         // ArgumentException.
         ValidateFileMetadataArgumentsAvailable(metadata, ValidateName, ValidateContentType, ValidateSizeInBytes);
         
         var createNewFileRequest = new OcCreateNewFileRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, metadata);
         
         // The caller writes the file content into this stream. The request is sent by the close
         // callback, so metadata.FileId is set only after the returned stream has been closed.
         return new CallbackOnCloseStream(
            new NonClosingWrapperStream(createNewFileRequest.ContentStream),
            
            closeCallback:
               (_) => 
               {
                  // A 4.5.7 response object parses the reply to the 5.0.6 request, and the id it
                  // extracts becomes the caller's metadata.FileId.
                  var response = new OcCreateNewFileResponsev4_5_7();
                  createNewFileRequest.Send(response);
                  metadata.FileId = response.FileId;
               });
      }
      
      public string CreateNewFolder(string folderPath)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();

         var createNewFolderRequest = new OcCreateNewFolderRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, folderPath);
            
         var response = new OcCreateNewFolderResponsev4_5_7();
         createNewFolderRequest.Send(response);
         // Returns the id that the response object parsed from the server's reply for the new
         // folder.
         return response.FolderId;
      }
      
      public override Stream OpenFileForReading(string fileId)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();

         // Reads pass no request token, only the cookie container and base URL.
         var readFileContentRequest = new OcReadFileContentRequestv5_0_6(
            Authenticator.Cookie, Authenticator.BaseUrl, fileId);
            
         var response = new OcReadFileContentResponsev4_5_7();
         readFileContentRequest.Send(response);
         return response.ContentStream;
      }
      
      public IEnumerable<FileMetadata> ReadRootFolderContent()
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
         
         // The constructor without a folder id is the one used for the root listing.
         var readFolderContentRequest = new OcReadFolderContentRequestv5_0_6(
            Authenticator.Cookie, Authenticator.BaseUrl);
            
         var response = new OcReadFolderContentResponsev4_5_7();
         readFolderContentRequest.Send(response);
         return response.Metadatas;
      }
      
      public IEnumerable<FileMetadata> ReadFolderContent(string folderId)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
         
         var readFolderContentRequest = new OcReadFolderContentRequestv5_0_6(
            Authenticator.Cookie, Authenticator.BaseUrl, folderId);
            
         var response = new OcReadFolderContentResponsev4_5_7();
         readFolderContentRequest.Send(response);
         return response.Metadatas;
      }
            
      /// <summary>
      /// The bulk metadata, update and list-delete operations below all throw, and none of them
      /// appears in SupportedMethodList.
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
      
      public override Stream OpenFileForUpdating(FileMetadata metadata)
      {
         throw new NotSupportedException();
      }
      
      public void DeleteFileOrFolder(string fileOrFolderId)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
         var deleteFileOrFolderRequest = new OcDeleteFileOrFolderRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId);
         // No response object is used; the request class checks the reply text itself and throws
         // on failure.
         deleteFileOrFolderRequest.Send();
      }         

      public override void DeleteFile(IEnumerable<string> fileIds)
      {
         throw new NotSupportedException();
      }      

      public override void DeleteAllFiles()
      {
         throw new NotSupportedException();
      }         

      public override StorageSpaceInfo GetStorageSpace()
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
         
         // Quota is read with cookies and base URL only, like the other read requests.
         var readStorageQuotaInfoRequest = new OcReadStorageQuotaInfoRequestv5_0_6(
            Authenticator.Cookie, Authenticator.BaseUrl);
            
         var response = new OcReadStorageQuotaInfoResponsev4_5_7();
         readStorageQuotaInfoRequest.Send(response);
         return response.StorageSpaceInfo;
      }
      
      public void EnableFileOrFolderSharing(
         string fileOrFolderId, 
         SharingPartyInfo sharedWithParty,
         SharingPermission permission
         )
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
               
         var enableFileOrFolderSharingRequest = new OcEnableFileOrFolderSharingRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl,
            fileOrFolderId, 
            sharedWithParty,
            permission);
            
         enableFileOrFolderSharingRequest.Send();
      }
      
      public void DisableFileOrFolderSharing(string fileOrFolderId, SharingPartyInfo sharedWithParty)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();

         // The id string is passed as is. The request's base constructor decodes it into the
         // server id and resource type, so a malformed id throws here before any network call.
         var disableFileOrFolderSharingRequest = new OcDisableFileOrFolderSharingRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId, sharedWithParty);
         disableFileOrFolderSharingRequest.Send();
      }
      
      public void ChangeFileOrFolderSharingPermission(
         string fileOrFolderId, 
         SharingPartyInfo sharedWithParty,
         SharingPermission permission)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();

         var changeFileOrFolderSharingPermissionRequest = new OcChangeFileOrFolderSharingPermissionRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId, sharedWithParty, permission);
         changeFileOrFolderSharingPermissionRequest.Send();
      }
      
      public IEnumerable<SharingFileOrFolderInfo> ReadSharedFileOrFolderInfo(string fileOrFolderId)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();
         
         var readSharingInfoRequest = new OcReadSharingFileOrFolderInfoRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, fileOrFolderId);
         
         var response = new OcReadSharingFileOrFolderInfoResponsev4_5_7();
         readSharingInfoRequest.Send(response);
         return response.SharingFileOrFolderInfos;
      }
      
      /// <summary>
      /// Only the prefix search below works; this overload throws, matching the
      /// ByPartyNameThatBeginsWith entry in SupportedMethodList.
      /// </summary>
      public IEnumerable<SharingPartyInfo> ReadAllowedSharingPartyInfo()
      {
         throw new NotSupportedException();
      }
      
      public IEnumerable<SharingPartyInfo> ReadAllowedSharingPartyInfo(string partyNameThatBeginsWith)
      {
         Authenticator.ThrowExceptionWhenNotLoggedIn();

         var readSharingPartyInfoRequest = new OcReadSharingPartyInfoRequestv5_0_6(
            Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, partyNameThatBeginsWith);

         var response = new OcReadSharingPartyInfoResponsev4_5_7();
         readSharingPartyInfoRequest.Send(response);
         return response.SharingPartyInfos;
      }
            
      /// <summary>
      /// Returns the one static array, so every instance reports the same 12 operations.
      /// </summary>
      public override IEnumerable<DataStoreMethod> SupportedMethod
      {
         get
         {
            return SupportedMethodList;
         }
      }
      
      /// <summary>
      /// Used by CreateNewFile: an id supplied by the caller is an error, since the id comes from
      /// the server's reply.
      /// </summary>
      static private void ValidateFileIdNotAvailable(FileMetadata metadata)
      {
         if(metadata.FileIdAvailable)
         {
            throw new ArgumentException("FileId should not be provided");
         }
      }
      
      /// <summary>
      /// Runs the validators in the given order and stops at the first that throws. With no
      /// validators it does nothing.
      /// </summary>
      static private void ValidateFileMetadataArgumentsAvailable(FileMetadata metadata, params ValidateFileMetadata[] validators)
      {
         foreach(ValidateFileMetadata validator in validators)
         {
            validator(metadata);
         }
      }
      
      private OwnCloudAuthenticator Authenticator { get; set; }

      /// <summary>
      /// Twelve entries, one for each method above that sends a request; every method that throws
      /// NotSupportedException is left out.
      /// </summary>
      static private readonly DataStoreMethod[] SupportedMethodList = new[]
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
      /// Each validator throws ArgumentException naming the missing FileMetadata property, and
      /// returns normally when that property is present.
      /// </summary>
      private delegate void ValidateFileMetadata(FileMetadata metadata);
      
      static private readonly ValidateFileMetadata ValidateFileId = 
         (FileMetadata metadata)
         =>
         {
            if(!metadata.FileIdAvailable)
            {
               throw new ArgumentException("FileMetadata.FileId must be provided");
            }
         };
      
      static private readonly ValidateFileMetadata ValidateName = 
         (FileMetadata metadata)
         =>
         {
            if(!metadata.NameAvailable)
            {
               throw new ArgumentException("FileMetadata.Name must be provided");
            }
         };
         
      static private readonly ValidateFileMetadata ValidateClientSideCreationDateInLocalTime = 
         (FileMetadata metadata)
         =>
         {
            if(!metadata.ClientSideCreationDateInLocalTimeAvailable)
            {
               throw new ArgumentException("FileMetadata.ClientSideCreationDateInLocalTime must be provided");
            }
         };
         
      static private readonly ValidateFileMetadata ValidateClientSideModificationDateInLocalTime = 
         (FileMetadata metadata)
         =>
         {
            if(!metadata.ClientSideModificationDateInLocalTimeAvailable)
            {
               throw new ArgumentException("FileMetadata.ClientSideModificationDateInLocalTime must be provided");
            }
         };
      
      static private readonly ValidateFileMetadata ValidateContentType = 
         (FileMetadata metadata)
         =>
         {
            if(!metadata.ContentTypeAvailable)
            {
               throw new ArgumentException("FileMetadata.ContentType must be provided");
            }
         };
      
      /// <summary>
      /// Checks only that a size was provided, not its value.
      /// </summary>
      static private readonly ValidateFileMetadata ValidateSizeInBytes = 
         (FileMetadata metadata)
         =>
         {
            if(!metadata.SizeInBytesAvailable)
            {
               throw new ArgumentException("FileMetadata.SizeInBytes must be provided");
            }
         };
            
   }

}
