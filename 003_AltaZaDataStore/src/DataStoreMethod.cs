/*
 * Numbers each data store operation so that a store can report which ones it supports;
 * OcDataStorev4_5_7, for one, returns a subset of these from SupportedMethod. Overloaded
 * operations get separate members, such as the two ReadFileMetadata forms and the two DeleteFile
 * forms.
 */
namespace AltaZa.DataStore
{
    public enum DataStoreMethod
    {
        /// <summary>
        /// The numbers are explicit and run from 0 to 25 with no gaps, so the next new member would
        /// take 26.
        /// </summary>
        CreateNewFile = 0,
        OpenFileForReading = 1,
        ReadAllFileMetadata = 2,
        ReadFileMetadata_ByNotBeforeDate = 3,
        ReadFileMetadata_ByFileIds = 4,
        ReadFileMetadata_ByEnumerableFileIds = 5,
        UpdateFileMetadata = 6,
        OpenFileForUpdating = 7,
        DeleteFile_byFileIds = 8,
        DeleteFile_byEnumerableFileIds = 9,
        DeleteAllFiles = 10,
        GetStorageSpace = 11,
        RetrieveFileChanges = 12,
        ApplyApplicationExclusiveAccessLock = 13,
        RefreshApplicationExclusiveAccessLock = 14,
        ApplyApplicationExclusiveAccessUnlock = 15,
        CreateNewFolder = 16,
        ReadRootFolderContent = 17,
        ReadFolderContent = 18,
        DeleteFileOrFolder = 19,
        EnableFileOrFolderSharing = 20,
        DisableFileOrFolderSharing = 21,
        ChangeFileOrFolderSharingPermission = 22,
        ReadSharedFileOrFolderInfo = 23,
        ReadAllowedSharingPartyInfo = 24,
        ReadAllowedSharingPartyInfo_ByPartyNameThatBeginsWith = 25,
    }
}
