/*
 * Enables sharing of a file or folder exactly as the older request does, changing only the
 * endpoint to the share handler under /index.php/core/ajax/share.php.
 */
using System.Net;
using AltaZa.Util;
using AltaZa.Util.Web;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcEnableFileOrFolderSharingRequestv5_0_6 : OcEnableFileOrFolderSharingRequestv4_5_7
    {
        public OcEnableFileOrFolderSharingRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl,
         string fileOrFolderId, SharingPartyInfo sharedWithPartyInfo, SharingPermission permission)
         : base(cookie, requestToken, baseUrl, fileOrFolderId, sharedWithPartyInfo, permission)
        {
        }

        /// <summary>
        /// BaseUrl is the base class's value set by the constructor.
        /// </summary>
        protected override string ConstructEnableSharingReqUrl()
        {
            return BaseUrl + "/index.php/core/ajax/share.php";
        }
    }
}
