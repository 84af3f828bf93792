/*
 * Adapts the older login flow to the newer server's URLs and form by overriding only selected
 * steps of the base class. It changes where the session cookie is fetched, what the login form
 * posts, where the request token is read and how it is found, and the scan URL.
 */
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using AltaZa.Util.Web;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcLoginRequestv5_0_6 : OcLoginRequestv4_5_7
    {
        public OcLoginRequestv5_0_6(string loginName, string loginPassword, string baseUrl)
            : base(loginName, loginPassword, baseUrl)
        {
        }

        protected override string ConstructRetrieveCookieReqUrl()
        {
            return BaseUrl + "/index.php";
        }

        protected override void WriteRetrieveCookieRequestBodyTo(Stream stream)
        {
            // Disposes the stream passed in, so the caller must not write to it afterwards.
            using (stream)
            {
                var body = new UrlEncodedBodyBuilder();
                body.Params["user"] = LoginName;
                body.Params["password"] = LoginPassword;
                body.Params["password-clone"] = LoginPassword;
                body.Params["timezone-offset"] = "0";
                var requestBody = Encoding.UTF8.GetBytes(body.ToString());
                stream.Write(requestBody, 0, requestBody.Length);
            }
        }

        protected override string ConstructRetrieveRequestTokenReqUrl()
        {
            return BaseUrl + "/index.php/apps/files";
        }

        protected override string ExtractRequestToken(string htmlResponse)
        {
            // The greedy (.+) on a single line takes the text up to the last "> on that line. The
            // first matching line wins, and no match at all throws ArgumentOutOfRangeException.
            var requestTokenPattern = "^.*data-requesttoken=\"(.+)\">.*$";
            var requestTokenXmlNode = Regex.Matches(htmlResponse, requestTokenPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline)[0];
            return requestTokenXmlNode.Groups[1].Value;
        }

        protected override string ConstructScanReqUrl(string requestToken)
        {
            return BaseUrl + "/index.php/apps/files/ajax/upgrade.php?requesttoken=" + requestToken;
        }
    }
}
