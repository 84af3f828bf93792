/*
 * Looks up the users or groups whose names begin with a search text, for use when sharing. Send
 * issues a GET to share.php with fetch=getShareWith and the escaped search text, reads the text
 * reply and rejects an expired token. It then parses the JSON "data" array into SharingPartyInfo
 * entries and stores them on the response object the caller passed in. Subclasses change only the
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using System.IO;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7 {
    class OcReadSharingPartyInfoRequestv4_5_7 {
        public OcReadSharingPartyInfoRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl, string partyThatBeginsWith) {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;
            PartyThatBeginsWith = partyThatBeginsWith;
        }

        public virtual void Send(IOcResponse resp) {
            // The caller must pass an OcReadSharingPartyInfoResponsev4_5_7; any other IOcResponse
            // throws InvalidCastException here.
            OcReadSharingPartyInfoResponsev4_5_7 response = (OcReadSharingPartyInfoResponsev4_5_7)resp;

            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(ConstructReadSharingPartyReqUrl());
            req.Method = "GET";
            req.CookieContainer = Cookie;
            req.Headers["requesttoken"] = RequestToken;

            string rawData = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(req).GetResponse());
            // Only the expired-token case is detected; any other malformed reply fails later,
            // during JSON parsing.
            ValidateTextualResponseValueValid(rawData);

            response.SharingPartyInfos = ExtractSharingPartyInfo(rawData);
        }

        protected virtual string ConstructReadSharingPartyReqUrl() {
            // The search text is escaped, so for example "a b" is sent as "a%20b".
            return BaseUrl + "/core/ajax/share.php?fetch=getShareWith&search=" + Uri.EscapeDataString(PartyThatBeginsWith);
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response) {
            using (response) {
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    return reader.ReadToEnd();
                }
            }
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse) {
            string lower = textualResponse.ToLower();
            if (lower.Contains("token expired. please reload page")) {
                // authorization error
                throw new DataStoreAuthorizationException("Unauthorized");
            }
        }

        protected virtual IEnumerable<SharingPartyInfo> ExtractSharingPartyInfo(string textualResponse) {
            List<SharingPartyInfo> info = new List<SharingPartyInfo>();

            JObject jsonResponse = JObject.Parse(textualResponse);
            // A reply without a "data" member fails here with a null dereference.
            var values = jsonResponse["data"].Children();
            foreach (var value in values) {
                // shareType is read as an int and formatted back to a string for Enum.Parse. For
                // example, 1 becomes "1", which yields the SharingType with value 1. A numeric
                // string is accepted even if no member has that value.
                info.Add(new SharingPartyInfo {
                    SharingType = (SharingType)Enum.Parse(typeof(SharingType), ((int)value["value"]["shareType"]).ToString()),
                    SharingPartyName = (string)value["value"]["shareWith"]
                });
            }

            // Empty list when "data" has no children.
            return info;
        }

        public CookieContainer Cookie { get; private set; }

        public string RequestToken { get; private set; }

        public string BaseUrl { get; private set; }

        public string PartyThatBeginsWith { get; private set; }
    }
}
