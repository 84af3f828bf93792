/*
 * Reads all user accounts by fetching the user-settings HTML page and scraping one
 * OwnCloudUserInfo per user row. Send builds the URL, reads the whole body, rejects an
 * expired-token page and then parses; each step is virtual so a newer version can replace it. From
 * each row it takes the name and groups from the select element in the groups cell, and the quota
 * from the option marked selected in the quota cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using AltaZa.Util.Web;
using System.IO;
using System.Xml.Linq;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcReadUserRequestv5_0_6
    {
        public OcReadUserRequestv5_0_6(CookieContainer cookie, string baseUrl)
        {
            Cookie = cookie;
            BaseUrl = baseUrl;
        }

        public virtual void Send(IOcResponse resp)
        {
            var response = (OcReadUserResponsev5_0_6)resp;
            var httpRequest = (HttpWebRequest)WebRequest.Create(ConstructReadUserUrl());
            httpRequest.Method = "GET";
            httpRequest.CookieContainer = Cookie;
            var textualResponse = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(httpRequest).GetResponse());
            ValidateTextualResponseValueValid(textualResponse);
            response.UserInfo = ExtractUserInfo(textualResponse);
        }

        protected virtual string ConstructReadUserUrl()
        {
            return BaseUrl + "/index.php/settings/users";
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            var lowerCaseTextualResponse = textualResponse.ToLower();

            // Only an expired token is detected; any other page passes and yields whatever rows it
            // contains.
            if (lowerCaseTextualResponse.Contains("token expired. please reload page"))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }
        }

        protected virtual IEnumerable<OwnCloudUserInfo> ExtractUserInfo(string textualResponse)
        {
            var userInfoList = new List<OwnCloudUserInfo>();

            // Lazy patterns with Singleline keep each match to a single row or cell even when it
            // spans lines.
            string elementPattern = "<tr data-uid.*?</tr>";
            string groupsPattern = "<td class=\"groups\">.*?</td>";
            string quotaPattern = "<td class=\"quota\">.*?</td>";

            foreach (Match element in Regex.Matches(textualResponse, elementPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var userInfo = new OwnCloudUserInfo();

                var groupsXmlNode = Regex.Matches(element.Value, groupsPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)[0];
                // The groups cell must be well-formed XML, since XDocument.Load throws on anything
                // else.
                var groups = XDocument.Load(new StringReader(groupsXmlNode.Value));
                userInfo.UserName = (string)groups.Root.Element("select").Attribute("data-username");
                
                var userGroupStr = (string)groups.Root.Element("select").Attribute("data-user-groups");
                // Splits on commas, trims and drops empty entries, so "admin, ,staff" gives admin
                // and staff, and an empty attribute gives no groups.
                userInfo.UserGroup =
                    from uG in userGroupStr.Split(',')
                    select uG.Trim() into normalized
                    where !string.IsNullOrEmpty(normalized)
                    select normalized;
                // Forces the query once into an array, so ToString and other readers do not rerun
                // the split each time.
                userInfo.UserGroup = userInfo.UserGroup.ToArray();

                var quotaXmlNode = Regex.Matches(element.Value, quotaPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)[0];
                var quotaDataNewRemoved = quotaXmlNode.Value.Replace("data-new", String.Empty);  //XML can't read data-new attribute. 
                var quota = XDocument.Load(new StringReader(quotaDataNewRemoved));
                var quotaStr = string.Empty;
                // Walks every option: if several carry selected the last one wins, and if none
                // does quotaStr stays empty, which makes ToLongQuota throw FormatException.
                foreach (var option in quota.Root.Element("select").Elements())
                {
                    foreach (var attribute in option.Attributes())
                    {
                        if (attribute.Name.LocalName == "selected")
                        {
                            quotaStr = (string)option.Attribute("value");
                        }
                    }
                }
                userInfo.QuotaInBytes = ToLongQuota(quotaStr);

                userInfoList.Add(userInfo);
            }

            return userInfoList;
        }

        protected virtual long ToLongQuota(string quota)
        {
            // The comparisons ignore case, so "default" also gives -1.
            if(quota.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }
            // The "none" option is the unlimited quota, which has no number or unit.
            if(quota.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return long.MaxValue;
            }
            // Any other value must be a number, a space and a unit: "5 GB" gives 5 * 1024^3 =
            // 5368709120 bytes.
            var parts = quota.Split(' ');
            // A decimal such as "1.5 GB" makes long.Parse throw, and a value with no unit makes
            // parts[1] throw.
            var quotaValue = long.Parse(parts[0]);
            switch(parts[1].Trim().ToUpper())
            {
                case "B":
                    return quotaValue;
                case "KB":
                    return quotaValue * 1024;
                case "MB":
                    return quotaValue * 1024 * 1024;
                case "GB":
                    return quotaValue * 1024 * 1024 * 1024;
            }
            // Any unit other than these four, such as TB, reaches this generic Exception.
            throw new Exception("Not B, KB, MB or GB");
        }

        public CookieContainer Cookie { get; private set; }

        public string BaseUrl { get; private set; }
    }
}
