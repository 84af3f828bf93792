/*
 * Reuses the base password-change request unchanged, except for the URL returned by
 * ChangePasswordReqUrl, which becomes the index.php settings ajax path.
 */
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcChangePersonalPasswordRequestv5_0_6 : OcChangePersonalPasswordRequestv4_5_7
    {
        public OcChangePersonalPasswordRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string oldPassword, string newPassword)
            : base(cookie, requestToken, baseUrl, oldPassword, newPassword)
        {
        }

        protected override string ChangePasswordReqUrl()
        {
            return this.BaseUrl + "/index.php/settings/ajax/changepassword.php";
        }
    }
}
