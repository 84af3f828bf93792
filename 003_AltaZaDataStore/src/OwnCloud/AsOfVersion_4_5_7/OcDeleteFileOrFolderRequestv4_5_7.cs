/*
 * Deletes one file or folder on the server through its AJAX delete endpoint, using the session
 * cookie and request token from a login. The constructor turns the id into a path and checks it;
 * Send builds the URL, posts a form naming the parent folder and the item, and inspects the reply.
 * Each step is a virtual method, so a later server version can replace only the part that differs,
 * such as the URL.
 */
using System.IO;
using System.Net;
using System.Text;

using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcDeleteFileOrFolderRequestv4_5_7
    {
        public OcDeleteFileOrFolderRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl, string fileOrFolderId)
        {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;

            var fileOrFolderPath = new OcFileOrFolderId(fileOrFolderId).Path;
            // Only the characters are checked: items shared with the user lie in the reserved
            // "Shared" folder and can be deleted there.
            OcPathUtil.ValidatePath(fileOrFolderPath, excludeReservedKeyword: true);
            FileOrFolderPath = fileOrFolderPath;
        }

        public virtual void Send()
        {
            var deleteFileOrFolderReqUrl = ConstructDeleteFileOrFolderReqUrl();

            var req = (HttpWebRequest)WebRequest.Create(deleteFileOrFolderReqUrl);
            req.Method = "POST";
            req.CookieContainer = Cookie;
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            // The request token goes in a header while the cookie carries the session; both come
            // from the login.
            req.Headers["requestToken"] = RequestToken;
            WriteDeleteFileOrFolderRequestBody(req.GetRequestStream());

            var httpExConv = new HttpExceptionConverter(req);
            var textualResp = RetrieveTextualResponseValueFromResponse(httpExConv.GetResponse());
            ValidateTextualResponseValueValid(textualResp);
        }

        protected virtual string ConstructDeleteFileOrFolderReqUrl()
        {
            return BaseUrl + "/?app=files&getfile=ajax/delete.php";
        }

        protected virtual void WriteDeleteFileOrFolderRequestBody(Stream stream)
        {
            using (stream)
            {
                var parentFolderPath = OcPathUtil.ExtractParentFolderFromPath(FileOrFolderPath);
                var fileOrFolderName = OcPathUtil.ExtractFolderOrFileFromPath(FileOrFolderPath);

                var builder = new UrlEncodedBodyBuilder();
                builder.Params["dir"] = parentFolderPath;
                // files holds a JSON array literal with the single item name, so an item named
                // a.txt gives files=["a.txt"], alongside dir set to its parent folder.
                builder.Params["files"] = string.Format("[\"{0}\"]", fileOrFolderName);
                var bodyBytes = Encoding.UTF8.GetBytes(builder.ToString());
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            string textualResp;
            using (response)
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                textualResp = stream.ReadToEnd();
            }

            return textualResp;
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            // The reply is lowercased so the null-files marker matches in any letter case; a reply
            // without that marker counts as success.
            string lowerRespHtml = textualResponse.ToLower();
            if (lowerRespHtml.Contains("\"files\":null"))
            {
                throw new DataStoreException("File or folder deletion error");
            }
        }

        public CookieContainer Cookie { get; private set; }
        public string RequestToken { get; private set; }
        public string BaseUrl { get; private set; }
        public string FileOrFolderPath { get; private set; }
    }
}
