/*
 * Sets a user's storage quota through the settings AJAX endpoint. Send posts the user name and a
 * quota string built from a byte count, with the session cookie and request token, then reads the
 * reply and throws unless it reports success.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcChangeUserQuotaRequestv5_0_6
    {
        public OcChangeUserQuotaRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string loginName, long quotaInBytes)
        {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;
            LoginName = loginName;
            QuotaInBytes = quotaInBytes;
        }

        public virtual void Send()
        {
            var changeQuotaReqUrl = ConstructChangeQuotaReqUrl();

            var req = (HttpWebRequest)WebRequest.Create(changeQuotaReqUrl);
            req.Method = "POST";
            req.CookieContainer = Cookie;
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            req.Headers["requestToken"] = RequestToken;
            WriteChangeQuotaRequestBody(req.GetRequestStream());
            
            var httpExConv = new HttpExceptionConverter(req);
            var textualResp = RetrieveTextualResponseValueFromResponse(httpExConv.GetResponse());
            ValidateTextualResponseValueValid(textualResp);
        }

        protected virtual string ConstructChangeQuotaReqUrl()
        {
            return BaseUrl + "/index.php/settings/ajax/setquota.php";
        }

        protected virtual void WriteChangeQuotaRequestBody(Stream stream)
        {
            using (stream)
            {
                var builder = new UrlEncodedBodyBuilder();
                builder.Params["username"] = LoginName;
                builder.Params["quota"] = ToQuotaString(QuotaInBytes);
                var bodyBytes = Encoding.UTF8.GetBytes(builder.ToString());
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }
        }

        /// <summary>
        /// Converts bytes to the quota text: -1 gives default, anything else below 1 MiB (including
        /// 0 and other negatives) throws ArgumentException, 1 GiB and up gives whole gigabytes, and
        /// the rest whole megabytes. Division truncates, so 1610612736 bytes (1.5 GiB) gives 1+GB
        /// and 5767168 bytes (5.5 MiB) gives 5+MB.
        /// </summary>
        protected virtual string ToQuotaString(long quotaInBytes)
        {
            if (quotaInBytes == -1)
            {
                return "default";
            }
            else if (quotaInBytes < 1 * 1024 * 1024)
            {
                throw new ArgumentException("Quota must be at least 1 MB");
            }
            else if (quotaInBytes >= 1 * 1024 * 1024 * 1024)
            {
                return (quotaInBytes / (1 * 1024 * 1024 * 1024)) + "+GB";
            }

            return (quotaInBytes / (1 * 1024 * 1024)) + "+MB";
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
            string lowerRespHtml = textualResponse.ToLower();

            // The expired-token check runs first so that case raises
            // DataStoreAuthorizationException rather than the generic failure below.
            if (lowerRespHtml.Contains(tokenExpired))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }

            const string success = "\"status\":\"success\"";
            // Matching is on the lowercased text, so a success status in any letter case passes;
            // the raw reply goes into the failure message.
            if (!lowerRespHtml.Contains(success))
            {
                throw new DataStoreException("Change quota operation failed - " + textualResponse);
            }
        }

        public CookieContainer Cookie { get; private set; }
        public string RequestToken { get; private set; }
        public string BaseUrl { get; private set; }
        public string LoginName { get; private set; }
        public long QuotaInBytes { get; private set; }
    }
}
