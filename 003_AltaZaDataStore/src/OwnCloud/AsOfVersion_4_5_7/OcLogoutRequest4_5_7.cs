/*
 * Ends a session by sending a GET to index.php?logout=true with the session's cookies. The reply
 * is closed without being read.
 */
using System.Net;
using System.IO;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7 {
    class OcLogoutRequest4_5_7 {
        public OcLogoutRequest4_5_7(CookieContainer cookie, string baseUrl) {
            Cookie = cookie;
            BaseUrl = baseUrl;
        }

        public virtual void Send() {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(ConstructLogoutReqUrl());
            req.Method = "GET";
            req.CookieContainer = Cookie;
            // Closing the response releases the connection. Any error is left to surface through
            // the converter's GetResponse.
            new HttpExceptionConverter(req).GetResponse().Close();
        }

        string RetrieveHtmlFromResponse(WebResponse response) {
            using (response) {
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    return reader.ReadToEnd();
                }
            }
        }

        protected virtual string ConstructLogoutReqUrl() {
            // Built from BaseUrl by plain concatenation, so BaseUrl is expected to have no
            // trailing slash.
            return BaseUrl + "/index.php?logout=true";
        }

        public string BaseUrl { get; private set; }

        public CookieContainer Cookie { get; private set; }
    }
}
