/*
 * Adds a user to a group, or creates the group, by posting a form-encoded username and group to
 * the server's togglegroups endpoint, authenticated by the login cookie and a requestToken header.
 * The reply text is checked twice: an expired-token message becomes
 * DataStoreAuthorizationException, and a reply without a success status becomes DataStoreException
 * carrying the full text. Nothing is returned, so success means only that no exception was thrown.
 */
using System.IO;
using System.Net;
using System.Text;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcToggleOrCreateNewUserGroupRequestv5_0_6
    {
        public OcToggleOrCreateNewUserGroupRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string loginName, string userGroup)
        {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;
            LoginName = loginName;
            UserGroup = userGroup;
        }

        public virtual void Send()
        {
            var request = (HttpWebRequest)WebRequest.Create(ConstructToggleOrCreateNewUserGroupReqUrl());
            request.Method = "POST";
            request.CookieContainer = Cookie;
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.Headers["requestToken"] = RequestToken;

            // The body has to be written, and its stream closed, before GetResponse is called; the
            // writer below disposes the stream it is given.
            WriteToggleOrCreateNewUserGroupRequestBody(request.GetRequestStream());

            var textResponse = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(request).GetResponse());
            ValidateTextualResponseValueValid(textResponse);
        }

        protected virtual string ConstructToggleOrCreateNewUserGroupReqUrl()
        {
            return BaseUrl + "/index.php/settings/ajax/togglegroups.php";
        }

        /// <summary>
        /// Takes ownership of the stream and disposes it. The parameters are URL-encoded by
        /// UrlEncodedBodyBuilder, then sent as UTF-8 bytes to match the charset declared in
        /// ContentType.
        /// </summary>
        protected virtual void WriteToggleOrCreateNewUserGroupRequestBody(Stream stream)
        {
            using (stream)
            {
                var bodyBuilder = new UrlEncodedBodyBuilder();
                bodyBuilder.Params["username"] = LoginName;
                bodyBuilder.Params["group"] = UserGroup;

                var serializedRequestBody = Encoding.UTF8.GetBytes(bodyBuilder.ToString());
                stream.Write(serializedRequestBody, 0, serializedRequestBody.Length);
            }
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            using (response)
            {
                using (var streamReader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            // Lowercasing makes both checks case-insensitive.
            var textualResponseToLower = textualResponse.ToLower();

            // Expiry is checked first, so an expired session gives an authorization error rather
            // than the generic failure.
            if (textualResponseToLower.Contains("token expired. please reload page"))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }

            // Matches only the compact form "status":"success" with no spaces; any other reply,
            // including one with spaces inside it, counts as a failure.
            if (!textualResponseToLower.Contains("\"status\":\"success\""))
            {
                throw new DataStoreException("Toggle or create new user group operation Failed - " + textualResponse);
            }
        }

        public CookieContainer Cookie { get; private set; }
        public string RequestToken { get; private set; }
        public string BaseUrl { get; private set; }
        public string LoginName { get; private set; }
        public string UserGroup { get; private set; }
    }
}
