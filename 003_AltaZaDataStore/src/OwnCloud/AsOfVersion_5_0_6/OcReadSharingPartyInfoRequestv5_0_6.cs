/*
 * Same sharing-party search as the 4.5.7 request, but aimed at share.php under the /index.php
 * path. Parsing is inherited.
 */
using System;
using System.Net;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6 {
    class OcReadSharingPartyInfoRequestv5_0_6 : OcReadSharingPartyInfoRequestv4_5_7 {
        public OcReadSharingPartyInfoRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string partyThatBeginsWith) : base(cookie, requestToken, baseUrl, partyThatBeginsWith) {

        }

        protected override string ConstructReadSharingPartyReqUrl() {
            return BaseUrl + "/index.php/core/ajax/share.php?fetch=getShareWith&search=" + Uri.EscapeDataString(PartyThatBeginsWith);
        }
    }
}
