/*
 * Sets a named user's password through the settings ajax endpoint with a form POST carrying
 * username and password, using the session cookies and request token. Send writes the body, reads
 * the reply and validates it. Nothing is returned, so success is the absence of an exception. No
 * old password is part of this request.
 */
using AltaZa.Util.Web;
using System;
using System.Net;
using System.Text;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcForceChangePasswordRequestv5_0_6
    {
        public OcForceChangePasswordRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string loginName, string newPassword)
        {
            this.Cookie = cookie;
            this.RequestToken = requestToken;
            this.BaseUrl = baseUrl;
            this.LoginName = loginName;
            this.NewPassword = newPassword;
        }

        public virtual void Send()
        {
            var request = (HttpWebRequest)WebRequest.Create(this.ConstructChangePasswordReqUrl());
            request.Method = "POST";
            request.CookieContainer = this.Cookie;
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.Headers["requestToken"] = RequestToken;
            // The body must be written and its stream disposed before the response is requested.
            this.WriteChangePasswordRequestBody(request.GetRequestStream());
            var textualResponseValue = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(request).GetResponse());
            this.ValidateTextualResponseValueValid(textualResponseValue);
        }

        protected virtual string ConstructChangePasswordReqUrl()
        {
            // This is the same endpoint path that OcChangePersonalPasswordRequestv5_0_6 uses.
            return this.BaseUrl + "/index.php/settings/ajax/changepassword.php";
        }

        protected virtual void WriteChangePasswordRequestBody(System.IO.Stream stream)
        {
            using (stream)
            {
                var urlEncodedBodyBuilder = new UrlEncodedBodyBuilder();
                // Both fields go into one form body, which is turned into UTF-8 bytes to match the
                // charset in the content type.
                urlEncodedBodyBuilder.Params["username"] = LoginName;
                urlEncodedBodyBuilder.Params["password"] = NewPassword;

                var byteContent = UTF8Encoding.UTF8.GetBytes(urlEncodedBodyBuilder.ToString());
                stream.Write(byteContent, 0, byteContent.Length);
            }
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
            // The expired-token test runs first, so such a reply raises
            // DataStoreAuthorizationException rather than the generic failure. Matching is done on
            // lower-cased text, so the letter case of the reply does not matter.
            if (textualResponseLowerCase.Contains("token expired. please reload page"))
                throw new DataStoreAuthorizationException("Unauthorized");

            // Any reply lacking the success status throws DataStoreException with the full reply
            // text appended.
            if (!textualResponseLowerCase.Contains("\"status\":\"success\""))
                throw new DataStoreException("Force change user password operation failed - " + textualResponse);
        }

        public CookieContainer Cookie { get; private set; }

        public string RequestToken { get; private set; }

        public string BaseUrl { get; private set; }

        public string LoginName { get; private set; }

        public string NewPassword { get; private set; }
    }
}
