using System;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using AltaZa.Util.Web.Mime;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7 {
    /// <summary>
    /// Uploads a new file as a multipart form. Create the object, write the file bytes to
    /// ContentStream, then call Send.
    /// </summary>
    class OcCreateNewFileRequestv4_5_7 {
        string UniqueFilePath { get; set; }
        
        /// <summary>
        /// A Mime stream writer which is used to encapsulate request content into a multi-part mime compatible. This
        /// writer is the first thing that should get close before writing necessary values into the 'ContentStream' for
        /// the new file to created. And it should be closed first before any response can be read from 'UploadNewFileReq'.
        /// </summary>
        MimeWriter MimeWriter { get; set; }

        HttpWebRequest UploadNewFileReq { get; set; }
        
        /// <summary>
        /// A stream used to carry the content of the new file to be created.
        /// </summary>
        public Stream ContentStream { get; private set; }

        public OcCreateNewFileRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl, FileMetadata metadata) {
            // Validation runs first, so an invalid name throws before any connection is opened.
            OcPathUtil.ValidatePath(metadata.Name);

            // create an unique temp filename
            string uniqueFileSuffix = "." + Guid.NewGuid().ToString("n");
            // Example: "docs/a.txt" becomes "docs/a.txt.<32 hex chars>", so the uploaded name is
            // unique.
            UniqueFilePath = metadata.Name + uniqueFileSuffix;

            // generate a request body mime boundary first so that we can write request header first
            string reqBodyMimeBoundary = MimeWriter.GenerateBoundary();
            // The request stream is opened here, so the Content-Type header with the boundary must
            // already be set. The body headers are written to that stream next.
            WriteRequestHeader(reqBodyMimeBoundary, cookie, requestToken, baseUrl);
            WriteRequestBodyHeader(reqBodyMimeBoundary, requestToken, metadata);
        }

        protected virtual void WriteRequestHeader(string reqBodyMimeBoundary, CookieContainer cookie, string requestToken, string baseUrl) {
            UploadNewFileReq = (HttpWebRequest)HttpWebRequest.Create(ConstructUploadNewFileReqUrl(baseUrl));
            UploadNewFileReq.Method = "POST";
            UploadNewFileReq.CookieContainer = cookie;
            UploadNewFileReq.Headers["requesttoken"] = requestToken;
            UploadNewFileReq.ContentType = "multipart/form-data; boundary=" + reqBodyMimeBoundary;
            // With chunking off and write buffering on, the whole body is held in memory until
            // Send, so very large files use a matching amount of memory.
            UploadNewFileReq.SendChunked = false;
            UploadNewFileReq.AllowWriteStreamBuffering = true;
            Stream stream = new HttpExceptionConverter(UploadNewFileReq).GetRequestStream();
            ContentStream = new BufferedStream(stream);
        }

        protected virtual string ConstructUploadNewFileReqUrl(string baseUrl) {
            return baseUrl + "/?app=files&getfile=ajax/upload.php";
        }

        protected virtual void WriteRequestBodyHeader(string reqBodyMimeBoundary, string requestToken, FileMetadata metadata) {
            // start a 'MimeWriter'
            MimeWriter = new MimeWriter(reqBodyMimeBoundary, ContentStream);
            
            // write fields that repersent an owncloud Add-New-File request body.

            // write the first field 'MAX_FILE_SIZE'
            MimeWriter.Write(new TextualMimeComponent {
                ContentDisposition = "form-data; name=\"" + "MAX_FILE_SIZE" + "\"",
                Content = int.MaxValue.ToString()
            });

            // write the second field 'requesttoken'
            MimeWriter.Write(new TextualMimeComponent {
                ContentDisposition = "form-data; name=\"" + "requesttoken" + "\"",
                Content = requestToken
            });

            // write the third field 'dir'
            MimeWriter.Write(new TextualMimeComponent {
                ContentDisposition = "form-data; name=\"" + "dir" + "\"",
                Content = OcPathUtil.ExtractParentFolderFromPath(metadata.Name)
            });

            // write the forth field 'file'
            MimeWriter.Write(new BinaryMimeComponent {
                ContentDisposition = string.Format("form-data; name=\"files[]\"; filename=\"{0}\"", OcPathUtil.ExtractFolderOrFileFromPath(UniqueFilePath)),
                ContentType = "application/octet-stream" // required by owncloud
            });
        }

        public virtual void Send(IOcResponse resp) {
            var response = (OcCreateNewFileResponsev4_5_7)resp;

            // Closing the writer ends the multipart body. It must happen before GetResponse, or
            // the request is incomplete.
            MimeWriter.Close();
            string rawData = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(UploadNewFileReq).GetResponse());
            ValidateTextualResponseValueValid(rawData);
            string fileId = ExtractId(rawData);
            // The returned id combines the server id, the unique path and the File type, so later
            // requests can split them apart again.
            response.FileId = new OcFileOrFolderId(fileId, UniqueFilePath, ResourceType.File).ToString();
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
            // Success requires both the status and an "id" field, which ExtractId then depends on.
            if (lower.Contains("\"status\":\"success\"") && lower.Contains("\"id\":")) {
                return;
            }
            if (lower.Contains("not enough space available")) {
                throw new DataStoreInsufficientStorageSpaceException("Insufficient storage space");
            }
            if (lower.Contains("token expired. please reload page")) {
                // authorization error
                throw new DataStoreAuthorizationException("Unauthorized");
            }
            // unknown response
            throw new DataStoreException("Unrecognized response: " + textualResponse);
        }

        protected virtual string ExtractId(string textualResponse) {
            // Matches the first "id":"..." pair. Example: "id":"42" becomes 42 once the quotes are
            // trimmed.
            string pattern = @"""id"":""[^""]+""";
            Match match = Regex.Matches(textualResponse, pattern, RegexOptions.IgnoreCase)[0];
            // Split(':')[1] would cut an id that itself contains a colon.
            string id = match.Value.Split(':')[1];
            return id.Substring(1, id.Length - 2);
        }
    }
}
