/*
 * Creates a server user account with a password and group list through the settings AJAX endpoint.
 * Send posts a form with the session cookie and the request token in a header, then checks the
 * reply: an expired token raises an authorization error, and any reply without a success status
 * raises DataStoreException carrying the reply text.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcCreateUserRequestv5_0_6
    {
        /// <summary>
        /// All values are kept as given; nothing is checked until the server replies.
        /// </summary>
        public OcCreateUserRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string loginName, string password, IEnumerable<string> userGroup)
        {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;
            LoginName = loginName;
            Password = password;
            UserGroup = userGroup;
        }

        public virtual void Send()
        {
            var reqCreateUserUrl = ConstructCreateUserReqUrl();

            var req = (HttpWebRequest)WebRequest.Create(reqCreateUserUrl);
            req.Method = "POST";
            req.CookieContainer = Cookie;
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            req.Headers["requestToken"] = RequestToken;
            WriteCreateUserRequestBody(req.GetRequestStream());
            
            var httpExConv = new HttpExceptionConverter(req);
            var textualResp = RetrieveTextualResponseValueFromResponse(httpExConv.GetResponse());
            ValidateTextualResponseValueValid(textualResp);
        }

        protected virtual string ConstructCreateUserReqUrl()
        {
            return BaseUrl + "/index.php/settings/ajax/createuser.php";
        }

        protected virtual void WriteCreateUserRequestBody(Stream stream)
        {
            using (stream)
            {
                var builder = new UrlEncodedBodyBuilder();
                builder.Params["username"] = LoginName;
                // The password travels in the POST form body, not in the URL.
                builder.Params["password"] = Password;

                // Each group is written under the same groups[] key, given already
                // percent-encoded; an empty list sends no group field, and a null UserGroup makes
                // the loop throw NullReferenceException.
                foreach (string loginGroup in UserGroup)
                {
                    builder.Params["groups%5B%5D"] = loginGroup;
                }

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
            const string tokenExpired = "token expired. please reload page";
            // Lowercasing lets both markers match in any letter case; the token check comes first
            // so an expired session is reported as an authorization failure, not as a failed
            // create.
            string lowerRespHtml = textualResponse.ToLower();

            if (lowerRespHtml.Contains(tokenExpired))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }

            const string success = "\"status\":\"success\"";
            if (!lowerRespHtml.Contains(success))
            {
                throw new DataStoreException("Create user operation failed - " + textualResponse);
            }
        }

        public CookieContainer Cookie { get; private set; }
        public string RequestToken { get; private set; }
        public string BaseUrl { get; private set; }
        public string LoginName { get; private set; }
        public string Password { get; private set; }
        public IEnumerable<string> UserGroup { get; private set; }
    }
}
