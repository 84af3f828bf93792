/*
 * Deletes a file or folder exactly as the older request does, with the same body, headers and
 * reply check; only the endpoint URL changes, to the files app's ajax/delete.php under index.php.
 */
using AsOfVersion_4_5_7 = AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcDeleteFileOrFolderRequestv5_0_6 : AsOfVersion_4_5_7.OcDeleteFileOrFolderRequestv4_5_7
    {
        public OcDeleteFileOrFolderRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string fileOrFolderId) 
            : base(cookie, requestToken, baseUrl, fileOrFolderId)
        {
        }

        protected override string ConstructDeleteFileOrFolderReqUrl()
        {
            return BaseUrl + "/index.php/apps/files/ajax/delete.php";
        }
    }
}
