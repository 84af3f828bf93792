/*
 * Creates a folder on the server with a form-encoded POST and turns the reply into a folder id
 * string. Send drives the whole path: it builds the URL, writes a body holding the parent
 * directory and last path element, reads the reply text, checks it for success, pulls out the id
 * and stores the combined id on the caller's response object. The path is checked in the
 * constructor, so a bad path fails before any request is built. The protected virtual steps let
 * subclasses change the URL and the id parsing while keeping this order.
 */
using AltaZa.Util.Web;
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcCreateNewFolderRequestv4_5_7
    {
        public OcCreateNewFolderRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl, string path)
        {
            OcPathUtil.ValidatePath(path);

            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;
            Path = path;
        }

        public CookieContainer Cookie { get; private set; }

        public string RequestToken { get; private set; }

        public string BaseUrl { get; private set; }

        public string Path { get; private set; }

        public virtual void Send(IOcResponse resp)
        {
            // The caller must pass an OcCreateNewFolderResponsev4_5_7; any other IOcResponse makes
            // this cast throw InvalidCastException before any network traffic.
            var response = (OcCreateNewFolderResponsev4_5_7)resp;
            var request = (HttpWebRequest)WebRequest.Create(this.ConstructCreateNewFolderReqUrl());
            request.Method = "POST";
            request.CookieContainer = this.Cookie;
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            // The session cookies and this token travel together. A reply saying the token expired
            // becomes DataStoreAuthorizationException in ValidateTextualResponseValueValid.
            request.Headers["requesttoken"] = this.RequestToken;

            var exceptionConverter = new HttpExceptionConverter(request);
            this.WriteCreateNewFolderRequestBodyTo(exceptionConverter.GetRequestStream());
            var responseValue = RetrieveTextualResponseValueFromResponse(exceptionConverter.GetResponse());
            // Validation runs before ExtractId, so failed or expired-token replies throw a
            // specific exception rather than failing inside id parsing.
            this.ValidateTextualResponseValueValid(responseValue);
            var id = this.ExtractId(responseValue);
            response.FolderId = new OcFileOrFolderId(id, Path, ResourceType.Folder).ToString();
        }


        protected virtual void WriteCreateNewFolderRequestBodyTo(System.IO.Stream stream)
        {
            using (stream)
            {
                // For "/a/b" the body gets dir "/a" and foldername "b"; for "/b" dir is "/". The
                // using disposes the request stream, which finishes the body before GetResponse is
                // called.
                var parentDirectory = OcPathUtil.ExtractParentFolderFromPath(this.Path);
                var lastElement = OcPathUtil.ExtractFolderOrFileFromPath(this.Path);

                var urlEncodedBodyBuilder = new UrlEncodedBodyBuilder();
                urlEncodedBodyBuilder.Params["dir"] = parentDirectory;
                urlEncodedBodyBuilder.Params["foldername"] = lastElement;

                var byteContent = UTF8Encoding.UTF8.GetBytes(urlEncodedBodyBuilder.ToString());
                stream.Write(byteContent, 0, byteContent.Length);
            }
        }

        protected virtual string ExtractId(string textualResponse)
        {
            var pattern = "\"id\":\"[^\"]+\"";
            var matches = Regex.Matches(textualResponse, pattern, RegexOptions.IgnoreCase);

            // Example: the match "id":"42" splits on ':' into "42" with quotes, and the Substring
            // strips both quotes, giving 42. The match ignores case. If nothing matches,
            // matches[0] throws.
            var idMatch = matches[0].Value.Split(':')[1];
            return idMatch.Substring(1, idMatch.Length - 2);
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            string returnValue = null;
            // limit scope of response
            using (var webResponse = response)
            {
                // limit scope of reader
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    returnValue = reader.ReadToEnd();
                }
            }
            return returnValue;
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            var textualResponseLowerCase = textualResponse.ToLower();
            if (textualResponseLowerCase.Contains("\"status\":\"success\"") && textualResponseLowerCase.Contains("\"id\":"))
                return;

            if (textualResponseLowerCase.Contains("token expired. please reload page"))
                throw new DataStoreAuthorizationException("Unauthorized");

            throw new DataStoreException("Unrecognized response: " + textualResponse);
        }

        protected virtual string ConstructCreateNewFolderReqUrl()
        {
            return this.BaseUrl + "/?app=files&getfile=ajax/newfolder.php";
        }
    }
}
