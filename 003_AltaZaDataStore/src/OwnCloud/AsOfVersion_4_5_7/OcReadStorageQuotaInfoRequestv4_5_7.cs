/*
 * Reads the storage quota shown on the personal settings page and converts it to byte counts. Send
 * fetches the page with the session cookies. ExtractStorageSpaceQuota then matches the used and
 * available amounts with their units, scales each by MultiplierFromIdentifier and returns total
 * and free bytes. Subclasses override the URL and the pattern but reuse the multiplier.
 */
using AltaZa.Util.Web;
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    class OcReadStorageQuotaInfoRequestv4_5_7
    {
        public OcReadStorageQuotaInfoRequestv4_5_7(CookieContainer cookie, string baseUrl)
        {
            this.Cookie = cookie;
            this.BaseUrl = baseUrl;
        }



        public virtual void Send(IOcResponse resp)
        {
            // Casting fails with InvalidCastException unless the caller passes an
            // OcReadStorageQuotaInfoResponsev4_5_7.
            var response = (OcReadStorageQuotaInfoResponsev4_5_7)resp;
            var request = (HttpWebRequest)WebRequest.Create(this.ConstructReadStorageQuotaReqUrl());
            request.Method = "GET";
            request.CookieContainer = this.Cookie;

            var responseInHtml = this.RetrieveHtmlFromResponse(new HttpExceptionConverter(request).GetResponse());
            response.StorageSpaceInfo = ExtractStorageSpaceQuota(responseInHtml);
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

        protected virtual string ConstructReadStorageQuotaReqUrl()
        {
            return this.BaseUrl + "/settings/personal.php";
        }

        protected virtual StorageSpaceInfo ExtractStorageSpaceQuota(string textualResponse)
        {
            // Groups 1 and 2 are the used amount and its unit; groups 3 and 4 are the available
            // amount and its unit. IgnoreCase lets the unit groups also match forms like KB, which
            // MultiplierFromIdentifier handles by upper-casing.
            var pattern = "<p id=\"quotatext\">You have used <strong>(.*)? (B|kB|MB|GB)</strong> of the available <strong>(.*)? (B|kB|MB|GB)<strong></p>";
            var matches = Regex.Matches(textualResponse, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Only the first match is used; a page without the quota text makes matches[0] throw.
            var availableMatches = matches[0];

            // For example, used "1.5 GB" of "10 GB" gives allocated 10 × 1073741824 = 10737418240
            // and unallocated 10737418240 − 1610612736 = 9126805504. The page writes a decimal
            // point whatever the culture of this process, so the numbers are read invariantly.
            var allocated = (long)(double.Parse(availableMatches.Groups[3].Value, CultureInfo.InvariantCulture) * this.MultiplierFromIdentifier(availableMatches.Groups[4].Value));
            var unallocated = allocated - (long)(double.Parse(availableMatches.Groups[1].Value, CultureInfo.InvariantCulture) * this.MultiplierFromIdentifier(availableMatches.Groups[2].Value));

            return new StorageSpaceInfo
            {
                AllocatedPlusUnallocatedInBytes = allocated,
                UnallocatedInBytes = unallocated
            };
        }

        /// <summary>
        /// Units are powers of 1024: KB is 1024, MB 1048576 and GB 1073741824, which still fits an
        /// int. The caller multiplies by a double, so large amounts do not overflow int. Any other
        /// unit throws DataStoreException.
        /// </summary>
        protected virtual int MultiplierFromIdentifier(string identifier)
        {
            switch (identifier.ToUpper())
            {
                case "B":
                    return 1;
                case "KB":
                    return 1024 * 1;
                case "MB":
                    return 1024 * 1024;
                case "GB":
                    return 1024 * 1024 * 1024;
                default:
                    throw new DataStoreException("Unknown storage quota identifier");
            }
        }

        public string BaseUrl { get; private set; }

        public CookieContainer Cookie { get; private set; }
    }
}
