/*
 * Reads personal settings like its base class, changing only the page URL to the index.php
 * settings path; the email parsing is inherited unchanged.
 */
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcReadPersonalSettingsRequestv5_0_6 : OcReadPersonalSettingsRequestv4_5_7
    {
        public OcReadPersonalSettingsRequestv5_0_6(CookieContainer cookie, string baseUrl)
            : base(cookie, baseUrl)
        {
        }

        protected override string ConstructReadPersonalSettingsReqUrl()
        {
            return this.BaseUrl + "/index.php/settings/personal";
        }
    }
}
