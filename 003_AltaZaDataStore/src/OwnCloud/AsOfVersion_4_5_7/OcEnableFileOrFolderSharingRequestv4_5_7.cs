/*
 * Shares a file or folder with a user or group by posting a url-encoded form to share.php. The
 * constructor splits the composite id into the raw id and its resource type, then corrects the
 * requested permission for that type. Send builds the POST, writes the body, reads the text reply
 * and throws on known error markers. Subclasses change the URL or the body through the virtual
 * methods.
 */
using System;
using System.Net;
using System.IO;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7 {
    class OcEnableFileOrFolderSharingRequestv4_5_7 {
        public OcEnableFileOrFolderSharingRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl,
                                                  string fileOrFolderId, SharingPartyInfo sharedWithPartyInfo, SharingPermission permission) {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;
            // Parses the composite id string so that the raw server id and the item type can be
            // sent as separate form fields.
            OcFileOrFolderId fileOrFolder = new OcFileOrFolderId(fileOrFolderId);
            FileOrFolderId = fileOrFolder.Id;
            ResourceType = fileOrFolder.Type;
            SharedWithPartyInfo = sharedWithPartyInfo;
            // Must run after ResourceType is set, because CorrectedPermission switches on it.
            // CorrectedPermission is virtual, so a subclass override runs before the subclass
            // constructor body.
            Permission = CorrectedPermission(permission);
        }

        public virtual void Send() {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(ConstructEnableSharingReqUrl());
            req.Method = "POST";
            req.CookieContainer = Cookie;
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            req.Headers["requesttoken"] = RequestToken;

            var exConv = new HttpExceptionConverter(req);
            // The body is written and its stream closed before GetResponse is requested on the
            // same converter.
            WriteRequestBody(exConv.GetRequestStream());
            string rawResp = RetrieveTextualResponseValueFromResponse(exConv.GetResponse());
            // Nothing is returned; success is simply the absence of an exception.
            ValidateTextualResponseValueValid(rawResp);
        }

        protected virtual string ConstructEnableSharingReqUrl() {
            return BaseUrl + "/core/ajax/share.php";
        }

        protected virtual void WriteRequestBody(Stream stream) {
            using (StreamWriter writer = new StreamWriter(stream)) {
                UrlEncodedBodyBuilder urlBuilder = new UrlEncodedBodyBuilder();
                urlBuilder.Params["action"] = "share";
                urlBuilder.Params["itemType"] = ResourceType.ToString().ToLower();
                urlBuilder.Params["itemSource"] = FileOrFolderId;
                urlBuilder.Params["shareType"] = ((int)SharedWithPartyInfo.SharingType).ToString();
                urlBuilder.Params["shareWith"] = SharedWithPartyInfo.SharingPartyName;
                urlBuilder.Params["permissions"] = ((int)Permission).ToString();
                writer.Write(urlBuilder.ToString());
            }
        }

        /// <summary>
        /// For a File, any bits outside AllowAllForFileSharing are cleared and AllowRead is added,
        /// so read is always granted. For a Folder, only AllowRead is added. Any other type, such
        /// as Unknown, passes through unchanged.
        /// </summary>
        protected virtual SharingPermission CorrectedPermission(SharingPermission sharingPermission) {
            SharingPermission correctPermission = sharingPermission;
            switch (ResourceType) {
                case ResourceType.File:
                    correctPermission &= SharingPermission.AllowAllForFileSharing;
                    correctPermission |= SharingPermission.AllowRead;
                    break;
                case ResourceType.Folder:
                    correctPermission |= SharingPermission.AllowRead;
                    break;
            }
            return correctPermission;
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response) {
            using (response) {
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    return reader.ReadToEnd();
                }
            }
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse) {
            string lower = textualResponse.ToLower();
            // Checked first, so an expired-token reply raises the authorization error even if it
            // also carries an error status.
            if (lower.Contains("token expired. please reload page")) {
                // authorization error
                throw new DataStoreAuthorizationException("Unauthorized");
            }
            // Any reply without this marker or the token message counts as success, including an
            // empty reply.
            if (lower.Contains("\"status\":\"error\"")) {
                // unknown response
                throw new DataStoreException("Unknown response - " + textualResponse);
            }
        }

        public CookieContainer Cookie { get; private set; }
        public string RequestToken { get; private set; }
        public string BaseUrl { get; private set; }
        public SharingPartyInfo SharedWithPartyInfo { get; private set; }
        public SharingPermission Permission { get; private set; }
        /// <summary>
        /// Raw server id taken from the composite id, without its type part.
        /// </summary>
        protected string FileOrFolderId { get; private set; }
        /// <summary>
        /// Item type parsed from the composite id; it drives the itemType field and the permission
        /// correction.
        /// </summary>
        protected ResourceType ResourceType { get; private set; }
    }
}
