/*
 * Reads the server's version string without logging in, by fetching status.php and parsing its
 * body as JSON into an OcReadServerInfoResponse. Send builds the URL, gets the response through
 * HttpExceptionConverter, reads the whole body as text and extracts one field. The response is
 * disposed once it has been read.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace AltaZa.DataStore.OwnCloud
{
    internal class OcReadServerInfoRequest
    {
        public OcReadServerInfoRequest(string baseUrl)
        {
            BaseUrl = baseUrl;
        }

        public OcReadServerInfoResponse Send()
        {
            var request = (HttpWebRequest)WebRequest.Create(ConstructReadServerInfoReqUrl());
            request.Method = "GET";

            var response = new HttpExceptionConverter(request).GetResponse();
            // Although it is called html, the body is parsed as JSON below, so a page that is not
            // JSON makes JObject.Parse throw.
            var html = RetrieveHtmlFromResponse(response);
            return ExtractServerInfo(html);
        }

        private string RetrieveHtmlFromResponse(WebResponse response)
        {
            using (response)
            {
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        private string ConstructReadServerInfoReqUrl()
        {
            return BaseUrl + "/status.php";
        }

        private OcReadServerInfoResponse ExtractServerInfo(string jsonResponse)
        {
            // A missing versionstring gives a null ServerVersion rather than an exception, because
            // the indexer returns null and the string cast keeps it.
            var json = JObject.Parse(jsonResponse);

            return new OcReadServerInfoResponse
                {
                    ServerVersion = (string)json["versionstring"]
                };
        }

        public string BaseUrl { get; private set; }
    }
}
