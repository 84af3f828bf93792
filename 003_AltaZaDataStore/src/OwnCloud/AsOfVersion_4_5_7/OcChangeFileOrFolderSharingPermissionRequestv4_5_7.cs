/*
 * Changes the permissions of an existing share. It reuses the base constructor, which parses the
 * id and corrects the permission, and the base Send. Only the form body is overridden, so the
 * action becomes "setPermissions" instead of "share".
 */
using System;
using System.Net;
using System.IO;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7 {
    class OcChangeFileOrFolderSharingPermissionRequestv4_5_7 : OcEnableFileOrFolderSharingRequestv4_5_7 {
        public OcChangeFileOrFolderSharingPermissionRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl,
                                                  string fileOrFolderId, SharingPartyInfo sharedWithPartyInfo, SharingPermission permission)
            : base(cookie, requestToken, baseUrl, fileOrFolderId, sharedWithPartyInfo, permission) {
        }

        /// <summary>
        /// Writes the same fields as the base body. Permission is the value already corrected in
        /// the base constructor.
        /// </summary>
        protected override void WriteRequestBody(Stream stream) {
            // Disposing the writer also closes the request stream, which the base Send needs
            // before it reads the response.
            using (StreamWriter writer = new StreamWriter(stream)) {
                UrlEncodedBodyBuilder urlBuilder = new UrlEncodedBodyBuilder();
                urlBuilder.Params["action"] = "setPermissions";
                urlBuilder.Params["itemType"] = ResourceType.ToString().ToLower();
                urlBuilder.Params["itemSource"] = FileOrFolderId;
                urlBuilder.Params["shareType"] = ((int)SharedWithPartyInfo.SharingType).ToString();
                urlBuilder.Params["shareWith"] = SharedWithPartyInfo.SharingPartyName;
                urlBuilder.Params["permissions"] = ((int)Permission).ToString();
                writer.Write(urlBuilder.ToString());
            }
        }
    }
}
