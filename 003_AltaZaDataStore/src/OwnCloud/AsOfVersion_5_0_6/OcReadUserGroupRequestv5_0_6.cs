/*
 * Reads the user groups by fetching the server's users settings page as HTML and pulling the
 * data-groups attribute out of its user table. Send fetches the page with the login cookie,
 * rejects a page that reports an expired token, then stores the parsed names on the response. Each
 * step is virtual, so a subclass can replace the URL, the validation or the parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcReadUserGroupRequestv5_0_6
    {
        public OcReadUserGroupRequestv5_0_6(CookieContainer cookie, string baseUrl)
        {
            Cookie = cookie;
            BaseUrl = baseUrl;
        }

        public virtual void Send(IOcResponse resp)
        {
            // Any response other than OcReadUserGroupResponsev5_0_6 makes this cast throw
            // InvalidCastException.
            var castedResp = (OcReadUserGroupResponsev5_0_6)resp;

            var request = (HttpWebRequest)WebRequest.Create(ConstructReadUserUrl());
            request.Method = "GET";
            request.CookieContainer = Cookie;

            var textResponse = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(request).GetResponse());
            ValidateTextualResponseValueValid(textResponse);
            castedResp.UserGroup = ExtractUserGroup(textResponse);
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            // Lowercasing makes the expired-token match case-insensitive.
            var textualResponseToLower = textualResponse.ToLower();

            if (textualResponseToLower.Contains("token expired. please reload page"))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }
        }

        protected virtual string ConstructReadUserUrl()
        {
            return BaseUrl + "/index.php/settings/users";
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            // Both the response and its reader are disposed once the whole body has been read into
            // one string.
            using (response)
            {
                using (var streamReader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Takes the first line that matches the table tag, with Multiline making ^ and $ match at
        /// line ends; no match makes the [0] index throw. Example: &lt;table class="hascontrols"
        /// data-groups="admin, staff"&gt; split on quotes gives [3] = "admin, staff", then split on
        /// commas and trimmed gives admin and staff.
        /// </summary>
        protected virtual IEnumerable<string> ExtractUserGroup(string textualResponse)
        {
            var regex = "^.*<table class=\"hascontrols\" data-groups=\".+\">.*$";
            var tableLine = Regex.Matches(textualResponse, regex, RegexOptions.IgnoreCase | RegexOptions.Multiline)[0];
            var userGroupElement = tableLine.Value.Split('"');
            var userGroup = userGroupElement[3];
            var userGroups = userGroup.Split(',');
            return userGroups.Select(usrGrp => usrGrp.Trim()).ToArray();
        }

        public CookieContainer Cookie { get; private set; }
        public string BaseUrl { get; private set; }
    }
}
