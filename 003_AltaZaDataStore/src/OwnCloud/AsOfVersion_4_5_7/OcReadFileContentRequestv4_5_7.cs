/*
 * Downloads one file's content with a GET to the download endpoint, carrying the session cookie,
 * and hands the bytes back as a MemoryStream on the response object. The whole body is buffered
 * and rewound, so the caller reads from position 0 and owns the stream after the web response is
 * closed.
 */
using System;
using System.IO;
using System.Net;

using AltaZa.Util.IO;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcReadFileContentRequestv4_5_7
    {
        public OcReadFileContentRequestv4_5_7(CookieContainer cookie, string baseUrl, string fileId)
        {
            Cookie = cookie;
            BaseUrl = baseUrl;

            var filePath = new OcFileOrFolderId(fileId).Path;
            // Items shared with the user lie in the reserved "Shared" folder, so that name is
            // allowed here.
            OcPathUtil.ValidatePath(filePath, excludeReservedKeyword: true);
            FilePath = filePath;
        }

        public virtual void Send(IOcResponse resp)
        {
            var response = (OcReadFileContentResponsev4_5_7)resp;

            var sendDownloadReqUrl = ConstructReadFileContentReqUrl();
            
            var req = (HttpWebRequest)WebRequest.Create(sendDownloadReqUrl);
            req.Method = "GET";
            req.CookieContainer = Cookie;

            var httpExConv = new HttpExceptionConverter(req);
            var webResp = httpExConv.GetResponse();
            response.ContentStream = RetrieveFileContent(webResp);
        }

        protected virtual string ConstructReadFileContentReqUrl()
        {
            // Both parts are escaped with Uri.EscapeDataString, so a name like my file.txt is sent
            // as my%20file.txt and reserved characters cannot break the query.
            var filename = Uri.EscapeDataString(OcPathUtil.ExtractFolderOrFileFromPath(FilePath));
            var parentFolderPath = Uri.EscapeDataString(OcPathUtil.ExtractParentFolderFromPath(FilePath));
            return BaseUrl + string.Format("/?app=files&getfile=ajax/download.php&files={0}&dir={1}", filename, parentFolderPath);
        }

        protected virtual Stream RetrieveFileContent(WebResponse webResponse)
        {
            using (webResponse)
            {
                // A 404 status becomes a DataStoreFileNotFoundException whose single id is the
                // path plus " not found", so the message reads "The following file does not exist
                // - <path> not found".
                if ((webResponse as HttpWebResponse).StatusCode == HttpStatusCode.NotFound)
                {
                    throw new DataStoreFileNotFoundException(FilePath + " not found");
                }

                var content = new MemoryStream();
                using (var stream = webResponse.GetResponseStream())
                {
                    StreamExtension.CopyTo(stream, content);
                }

                // Copying leaves the position at the end; without the rewind a reader would see no
                // data.
                content.Seek(0, SeekOrigin.Begin);
                return content;
            }
        }

        public CookieContainer Cookie { get; private set; }
        public string BaseUrl { get; private set; }
        public string FilePath { get; private set; }
    }
}
