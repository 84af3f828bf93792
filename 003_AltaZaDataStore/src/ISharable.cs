/*
 * Sharing operations keyed by file or folder ID: grant a party a SharingPermission, revoke it,
 * change it, and list the current shares. The parties allowed for sharing can be read in full or
 * filtered by a name prefix.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore
{
    public interface ISharable
    {
        void EnableFileOrFolderSharing(string fileOrFolderId, SharingPartyInfo sharedWithParty, SharingPermission permission);
        void DisableFileOrFolderSharing(string fileOrFolderId, SharingPartyInfo sharedWithParty);
        void ChangeFileOrFolderSharingPermission(string fileOrFolderId, SharingPartyInfo sharedWithParty, SharingPermission permission);
        IEnumerable<SharingFileOrFolderInfo> ReadSharedFileOrFolderInfo(string fileOrFolderId);
        IEnumerable<SharingPartyInfo> ReadAllowedSharingPartyInfo();
        IEnumerable<SharingPartyInfo> ReadAllowedSharingPartyInfo(string partyNameThatBeginsWith);
    }
}
