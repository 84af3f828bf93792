/*
 * Logs in to an ownCloud server as soon as it is constructed, after saving the process-wide TLS
 * protocol setting and enabling TLS 1.0 to 1.2. A successful login stores the cookie and request
 * token that later requests reuse, and ReLogin repeats the login with the stored credentials.
 * Explicit disposal logs out when logged in and restores the saved protocol setting, even if the
 * logout request fails.
 */
using System.Net;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcAuthenticatorv5_0_6 : OwnCloudAuthenticator
    {
        public OcAuthenticatorv5_0_6(string uri, string serverVersion, string loginName, string loginPassword)
            : base(uri, serverVersion, loginName, loginPassword)
        {
            // ServicePointManager.SecurityProtocol is global to the process, so the earlier value
            // is saved here and restored at logout.
            DefaultSecurityProtocol = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Login(loginName, loginPassword);
        }

        private void Login(string loginName, string loginPassword)
        {
            // IsLoggedIn is cleared first and set again only after Send returns, so a failed login
            // leaves the instance logged out with RequestToken and Cookie unchanged.
            IsLoggedIn = false;
            var loginReq = new OcLoginRequestv5_0_6(loginName, loginPassword, BaseUrl);
            var loginResp = new OcLoginResponsev4_5_7();
            loginReq.Send(loginResp);

            IsLoggedIn = true;
            RequestToken = loginResp.RequestToken;
            Cookie = loginResp.Cookie;
        }

        public override void ReLogin()
        {
            Login(LoginName, Password);
        }

        /// <summary>
        /// Returns early when not logged in; otherwise the finally block marks the instance logged
        /// out and restores the protocol even if the logout request throws.
        /// </summary>
        private void Logout()
        {
            if (!IsLoggedIn)
            {
                return;
            }
            try
            {
                new OcLogoutRequest4_5_7(Cookie, BaseUrl).Send();
            }
            finally
            {
                IsLoggedIn = false;
                ServicePointManager.SecurityProtocol = DefaultSecurityProtocol;
            }
        }

        /// <summary>
        /// With disposing false, nothing is done and no logout request is sent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Logout();
            }
        }

        private SecurityProtocolType DefaultSecurityProtocol { get; set; }
    }
}
