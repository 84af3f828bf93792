/*
 * Downloads file content as the older request does, overriding only the URL.
 */
using System.Net;
using AsOfVersion_4_5_7 = AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcReadFileContentRequestv5_0_6 : AsOfVersion_4_5_7.OcReadFileContentRequestv4_5_7
    {
        public OcReadFileContentRequestv5_0_6(CookieContainer cookie, string baseUrl, string fileId) 
            : base(cookie, baseUrl, fileId)
        {
        }

        /// <summary>
        /// The download script now sits at a path under index.php, so the query starts with ? and
        /// files and dir are its only parameters, escaped as before.
        /// </summary>
        protected override string ConstructReadFileContentReqUrl()
        {
            var filename = System.Uri.EscapeDataString(OcPathUtil.ExtractFolderOrFileFromPath(FilePath));
            var parentFolderPath = System.Uri.EscapeDataString(OcPathUtil.ExtractParentFolderFromPath(FilePath));
            return BaseUrl + string.Format("/index.php/apps/files/ajax/download.php?files={0}&dir={1}", filename, parentFolderPath);
        }
    }
}
