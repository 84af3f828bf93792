/*
 * Account self-service calls for one user against the server's web interface. Each method builds a
 * request object from the authenticator's cookie, request token and base URL, then sends it; the
 * settings read also gets its result from a response object that Send fills in. Calls that act on
 * the logged-in user need the authenticator constructor and a live login. Only the password-reset
 * link call works from a bare base URL.
 */
using System;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcDataStoreAdministrationv4_5_7 : IOwnCloudDataStoreAdministration
    {
        /// <summary>
        /// With only a URL, Authenticator stays null, so every call except
        /// ReadLinkForResettingPassword throws.
        /// </summary>
        public OcDataStoreAdministrationv4_5_7(string baseUrl)
        {
            Authenticator = null;
            BaseUrl = baseUrl;
        }

        public OcDataStoreAdministrationv4_5_7(OwnCloudAuthenticator authenticator)
        {
            Authenticator = authenticator;
            BaseUrl = authenticator.BaseUrl;
        }

        public void ChangePersonalPassword(string oldPassword, string newPassword)
        {
            ValidateAuthenticatorProvided();
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcChangePersonalPasswordRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, oldPassword, newPassword);
            request.Send();
        }

        public void SetPersonalEmailAddress(string emailAddress)
        {
            ValidateAuthenticatorProvided();
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcSetPersonalEmailAddressRequestv4_5_7(Authenticator.Cookie, Authenticator.RequestToken, Authenticator.BaseUrl, emailAddress);
            request.Send();
        }

        public OwnCloudPersonalSettings ReadPersonalSettings()
        {
            ValidateAuthenticatorProvided();
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var response = new OcReadPersonalSettingsResponsev4_5_7();
            var request = new OcReadPersonalSettingsRequestv4_5_7(Authenticator.Cookie, Authenticator.BaseUrl);
            request.Send(response);
            return response.PersonalSettings;
        }

        /// <summary>
        /// Uses the stored BaseUrl rather than the authenticator, so it needs no login.
        /// </summary>
        public void ReadLinkForResettingPassword(string loginName)
        {
            var request = new OcReadLinkForResettingPasswordRequestv4_5_7(BaseUrl, loginName);
            request.Send();
        }

        private void ValidateAuthenticatorProvided()
        {
            // This check runs before ThrowExceptionWhenNotLoggedIn, so a missing authenticator
            // fails here rather than as a null dereference.
            if (Authenticator == null) throw new ArgumentNullException("Authenticator required but is not provided");
        }

        private OwnCloudAuthenticator Authenticator { get; set; }

        private string BaseUrl { get; set; }
    }
}
