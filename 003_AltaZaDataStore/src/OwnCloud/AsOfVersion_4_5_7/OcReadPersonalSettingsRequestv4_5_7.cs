/*
 * Reads the user's email address from the personal settings page by fetching its HTML with the
 * session cookies and matching the email input field. Send casts the caller's response to
 * OcReadPersonalSettingsResponsev4_5_7 and stores the parsed settings on it. Subclasses replace
 * only the URL and keep this parsing.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    class OcReadPersonalSettingsRequestv4_5_7
    {
        public OcReadPersonalSettingsRequestv4_5_7(CookieContainer cookie, string baseUrl)
        {
            this.Cookie = cookie;
            this.BaseUrl = baseUrl;
        }


        public virtual void Send(IOcResponse resp)
        {
            // Passing any other response type throws InvalidCastException before the request is
            // made.
            var response = (OcReadPersonalSettingsResponsev4_5_7)resp;
            var request = (HttpWebRequest)WebRequest.Create(this.ConstructReadPersonalSettingsReqUrl());
            request.Method = "GET";
            request.CookieContainer = this.Cookie;

            var responseInHtml = this.RetrieveHtmlFromResponse(new HttpExceptionConverter(request).GetResponse());
            response.PersonalSettings = ExtractPersonalSettings(responseInHtml);
        }

        string RetrieveHtmlFromResponse(WebResponse response)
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

        protected virtual string ConstructReadPersonalSettingsReqUrl()
        {
            return this.BaseUrl + "/settings/personal.php";
        }

        protected virtual OwnCloudPersonalSettings ExtractPersonalSettings(string textualResponse)
        {
            // The lazy group captures the value attribute. Singleline lets .*? cross line breaks
            // between the value and the placeholder. The placeholder text must match exactly,
            // apart from case. If the page has no such field, matches[0] throws
            // ArgumentOutOfRangeException.
            var pattern = "<input type=\"text\" name=\"email\" id=\"email\" value=\"(.*?)\".*?placeholder=\"Your email address\" />";
            var matches = Regex.Matches(textualResponse, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            var emailAddressMatch = matches[0];
            return new OwnCloudPersonalSettings { EmailAddress = emailAddressMatch.Groups[1].Value };
        }

        public string BaseUrl { get; private set; }

        public CookieContainer Cookie { get; private set; }
    }
}
