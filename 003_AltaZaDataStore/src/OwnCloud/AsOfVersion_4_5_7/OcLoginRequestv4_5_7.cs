/*
 * Performs the form login against the server and gathers what later requests need. Send runs three
 * requests in a fixed order over one shared CookieContainer: post the credentials so the session
 * cookies from the reply land in the container, fetch the start page with those cookies and scrape
 * the request token from its script, then call the files scan endpoint with that token. Only after
 * all three succeed are the token and cookie copied into the response object.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcLoginRequestv4_5_7
    {
        public OcLoginRequestv4_5_7(string loginName, string loginPassword, string baseUrl)
        {
            LoginName = loginName;
            LoginPassword = loginPassword;
            BaseUrl = baseUrl;
        }

        public virtual void Send(IOcResponse resp)
        {
            // Any other IOcResponse type makes this cast throw InvalidCastException.
            var response = (OcLoginResponsev4_5_7)resp;

            var cookie = RetrieveCookie();
            string requestToken = RetrieveRequestToken(cookie);
            InitializeUserDatabase(cookie, requestToken);

            response.RequestToken = requestToken;
            response.Cookie = cookie;
        }

        protected virtual CookieContainer RetrieveCookie()
        {
            var cookie = new CookieContainer();

            var retrieveCookieReqUrl = ConstructRetrieveCookieReqUrl();
            var req = (HttpWebRequest)WebRequest.Create(retrieveCookieReqUrl);
            req.Method = "POST";
            // The container is attached before sending so cookies set by the login reply are
            // captured in it and reused by the next two requests.
            req.CookieContainer = cookie;
            req.ContentType = "application/x-www-form-urlencoded";

            var httpExConv = new HttpExceptionConverter(req);
            WriteRetrieveCookieRequestBodyTo(httpExConv.GetRequestStream());

            var htmlResp = RetrieveHtmlFromResponse(httpExConv.GetResponse());
            ValidateRetrieveCookieHtmlResponseValid(htmlResp);

            return cookie;
        }

        protected virtual string ConstructRetrieveCookieReqUrl()
        {
            return BaseUrl + "/";
        }

        protected virtual void WriteRetrieveCookieRequestBodyTo(Stream stream)
        {
            using (stream)
            {
                var builder = new UrlEncodedBodyBuilder();
                builder.Params["user"] = LoginName;
                builder.Params["password"] = LoginPassword;
                var bodyBytes = Encoding.UTF8.GetBytes(builder.ToString());
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }
        }

        protected virtual void ValidateRetrieveCookieHtmlResponseValid(string htmlResponse)
        {
            // A reply that still shows the password-recovery link means the login form came back,
            // so the credentials were refused; the pattern matches any line containing that text
            // in any letter case, and the ? only makes the final d optional.
            const string pattern = "^.*Lost your password?.*$";
            var matches = Regex.Matches(htmlResponse, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (matches.Count > 0)
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }
        }

        protected virtual string RetrieveRequestToken(CookieContainer cookie)
        {
            var reqUrl = ConstructRetrieveRequestTokenReqUrl();
            var req = (HttpWebRequest)WebRequest.Create(reqUrl);
            req.Method = "GET";
            req.CookieContainer = cookie;

            var httpExConv = new HttpExceptionConverter(req);
            var htmlResp = RetrieveHtmlFromResponse(httpExConv.GetResponse());
            return ExtractRequestToken(htmlResp);
        }

        protected virtual string ConstructRetrieveRequestTokenReqUrl()
        {
            return BaseUrl + "/";
        }

        protected virtual string ExtractRequestToken(string htmlResponse)
        {
            // For a line var oc_requesttoken = 'abc'; splitting on single quotes gives the text
            // before, abc and the trailing ;, and element 1 is the token. If no line matches,
            // indexing match 0 throws ArgumentOutOfRangeException.
            const string pattern = "^.*var oc_requesttoken = '.+';.*$";
            var match = Regex.Matches(htmlResponse, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase)[0];
            return match.Value.Split('\'')[1];
        }

        protected virtual void InitializeUserDatabase(CookieContainer cookie, string requestToken)
        {
            var requestScanUrl = ConstructScanReqUrl(requestToken);

            var req = (HttpWebRequest)WebRequest.Create(requestScanUrl);
            req.Method = "GET";
            req.CookieContainer = cookie;

            var httpExConv = new HttpExceptionConverter(req);
            // The page body is read only so the response is consumed and disposed; nothing from it
            // is used.
            RetrieveHtmlFromResponse(httpExConv.GetResponse());
        }

        protected virtual string ConstructScanReqUrl(string requestToken) 
        {
            // The token travels in the query string here, while the other requests send it as a
            // header; dir is left empty.
            return BaseUrl + "/?app=files&getfile=ajax/scan.php&force=false&dir=&requesttoken=" + requestToken;
        }

        protected virtual string RetrieveHtmlFromResponse(WebResponse response)
        {
            string htmlResp;
            using (response)
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                htmlResp = stream.ReadToEnd();
            }

            return htmlResp;
        }

        public string LoginName { get; private set; }
        public string LoginPassword { get; private set; }
        public string BaseUrl { get; private set; }
    }
}
