/*
 * Holds the base URL, server version, credentials, request token, cookie container and login flag
 * shared by ownCloud authenticator subclasses, which implement re-login and disposal.
 */
using System;
using System.Net;

namespace AltaZa.DataStore.OwnCloud {
    public abstract class OwnCloudAuthenticator : IDisposable {
        public string BaseUrl { get; private set; }
        internal string ServerVersion { get; private set; }
        protected string LoginName { get; private set; }
        protected string Password { get; private set; }
        internal string RequestToken { get; set; }
        internal CookieContainer Cookie { get; set; }
        protected bool IsLoggedIn { get; set; }


        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Try to re-login to the server if the server had logged us out unexpectedly
        /// </summary>
        public abstract void ReLogin();
        /// <summary>
        /// Runs the subclass cleanup with disposing true, then skips finalization since cleanup is
        /// done.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        internal OwnCloudAuthenticator(string baseUri, string serverVersion, string loginName, string password) {
            BaseUrl = baseUri;
            ServerVersion = serverVersion;
            LoginName = loginName;
            Password = password;
        }

        /// <summary>
        /// Throws InvalidOperationException until a subclass sets IsLoggedIn to true.
        /// </summary>
        internal void ThrowExceptionWhenNotLoggedIn() {
            if (!IsLoggedIn) {
                throw new InvalidOperationException("Not logged in");
            }
        }
    }
}
