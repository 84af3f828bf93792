/*
 * Same permission change as the 4.5.7 request, but aimed at share.php under the /index.php path.
 * The body and reply handling are inherited.
 */
using System.Net;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6 {
    class OcChangeFileOrFolderSharingPermissionRequestv5_0_6 : OcChangeFileOrFolderSharingPermissionRequestv4_5_7 {
        public OcChangeFileOrFolderSharingPermissionRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl,
                                                  string fileOrFolderId, SharingPartyInfo sharedWithPartyInfo, SharingPermission permission)
            : base(cookie, requestToken, baseUrl, fileOrFolderId, sharedWithPartyInfo, permission) {
        }

        /// <summary>
        /// Replaces the URL used by the inherited Send.
        /// </summary>
        protected override string ConstructEnableSharingReqUrl() {
            return BaseUrl + "/index.php/core/ajax/share.php";
        }
    }
}
