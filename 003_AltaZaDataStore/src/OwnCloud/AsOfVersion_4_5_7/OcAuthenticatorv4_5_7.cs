/*
 * Logs a user into the server at construction and logs out on dispose, keeping the session cookie
 * and request token for later requests. Because ServicePointManager.SecurityProtocol is
 * process-wide, the constructor saves the old value before enabling TLS 1.0 to 1.2, and logout
 * puts it back.
 */
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcAuthenticatorv4_5_7 : OwnCloudAuthenticator
    {
        public OcAuthenticatorv4_5_7(string uri, string serverVersion, string loginName, string loginPassword)
            : base(uri, serverVersion, loginName, loginPassword)
        {
            DefaultSecurityProtocol = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            Login(loginName, loginPassword);
        }

        private void Login(string loginName, string loginPassword)
        {
            // Cleared first so that if the login request throws, the authenticator reports that it
            // is not logged in.
            IsLoggedIn = false;

            var req = new OcLoginRequestv4_5_7(loginName, loginPassword, BaseUrl);
            var resp = new OcLoginResponsev4_5_7();
            req.Send(resp);

            IsLoggedIn = true;
            RequestToken = resp.RequestToken;
            Cookie = resp.Cookie;
        }

        public override void ReLogin()
        {
            Login(LoginName, Password);
        }

        private void Logout()
        {
            if (!IsLoggedIn)
            {
                return;
            }

            try
            {
                var req = new OcLogoutRequest4_5_7(Cookie, BaseUrl);
                req.Send();
            }
            finally
            {
                // Runs even when the logout request throws, so once logout starts the state flag
                // and the saved protocol setting are restored.
                IsLoggedIn = false;
                ServicePointManager.SecurityProtocol = DefaultSecurityProtocol;
            }
        }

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
