/*
 * Asks the server to start its lost-password process by posting a login name to the lost-password
 * page. The constructor refuses base URLs that do not start with https, so the request cannot be
 * built for plain http. Send writes the form body, reads the HTML reply and accepts it only if it
 * contains the word "requested" in any case. Otherwise it throws DataStoreException carrying the
 * page text. No cookie or token is sent, so no login is needed.
 */
using AltaZa.Util.Web;
using System;
using System.Net;
using System.Text;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    class OcReadLinkForResettingPasswordRequestv4_5_7
    {
        public OcReadLinkForResettingPasswordRequestv4_5_7(string baseUrl, string loginName)
        {
            this.ValidateBaseUrl(baseUrl);

            this.BaseUrl = baseUrl;
            this.LoginName = loginName;
        }

        protected virtual void ValidateBaseUrl(string baseUrl)
        {
            if (baseUrl.ToLower().StartsWith("https"))
                return;

            throw new ArgumentException("Https required");
        }

        public virtual void Send()
        {
            var request = (HttpWebRequest)WebRequest.Create(this.ConstructReadLinkReqUrl());
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

            var exceptionConverter = new HttpExceptionConverter(request);
            this.WriteReadLinkBodyTo(exceptionConverter.GetRequestStream());
            var response = exceptionConverter.GetResponse();

            var responseInHtml = this.RetrieveHtmlFromResponse(response);
            ValidateResponseBody(responseInHtml);
        }

        protected virtual void WriteReadLinkBodyTo(System.IO.Stream stream)
        {
            using (stream)
            {
                var urlEncodedBodyBuilder = new UrlEncodedBodyBuilder();
                // The body holds a single user field, encoded as UTF-8 to match the charset named
                // in the content type.
                urlEncodedBodyBuilder.Params["user"] = LoginName;

                var byteContent = UTF8Encoding.UTF8.GetBytes(urlEncodedBodyBuilder.ToString());
                stream.Write(byteContent, 0, byteContent.Length);
            }
        }

        protected virtual string RetrieveHtmlFromResponse(WebResponse response)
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

        protected virtual string ConstructReadLinkReqUrl()
        {
            return this.BaseUrl + "/core/lostpassword/index.php";
        }

        protected virtual void ValidateResponseBody(string textualResponse)
        {
            // Only the presence of this word decides success; the page is not parsed further.
            if (!textualResponse.ToLower().Contains("requested"))
            {
                throw new DataStoreException("Unknown response - " + textualResponse);
            }
        }

        protected string BaseUrl { get; private set; }

        protected string LoginName { get; private set; }
    }
}
