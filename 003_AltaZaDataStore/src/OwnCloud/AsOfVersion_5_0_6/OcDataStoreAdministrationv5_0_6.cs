/*
 * Exposes account administration calls that each build one request object and send it. The
 * password, email and settings operations need an authenticator and a logged-in session, checked
 * in that order, and they take the cookie, token and base URL from it. The reset-link call needs
 * only the base URL, so it also works after the URL-only constructor.
 */
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcDataStoreAdministrationv5_0_6 : IOwnCloudDataStoreAdministration
    {
        public OcDataStoreAdministrationv5_0_6(string baseUrl)
        {
            // Built this way, only ReadLinkForResettingPassword works; the other calls throw
            // ArgumentNullException from ValidateAuthenticatorProvided.
            this.Authenticator = null;
            this.BaseUrl = baseUrl;
        }

        public OcDataStoreAdministrationv5_0_6(OwnCloudAuthenticator authenticator)
        {
            this.Authenticator = authenticator;
            this.BaseUrl = authenticator.BaseUrl;
        }

        public void ChangePersonalPassword(string oldPassword, string newPassword)
        {
            // This check must come first; otherwise the next line would dereference a null
            // authenticator.
            this.ValidateAuthenticatorProvided();
            this.Authenticator.ThrowExceptionWhenNotLoggedIn();

            var request = new OcChangePersonalPasswordRequestv5_0_6(this.Authenticator.Cookie, this.Authenticator.RequestToken, this.Authenticator.BaseUrl, oldPassword, newPassword);
            request.Send();
        }

        public void SetPersonalEmailAddress(string emailAddress)
        {
            this.ValidateAuthenticatorProvided();
            this.Authenticator.ThrowExceptionWhenNotLoggedIn();

            var request = new OcSetPersonalEmailAddressRequestv5_0_6(this.Authenticator.Cookie, this.Authenticator.RequestToken, this.Authenticator.BaseUrl, emailAddress);
            request.Send();
        }

        public OwnCloudPersonalSettings ReadPersonalSettings()
        {
            this.ValidateAuthenticatorProvided();
            this.Authenticator.ThrowExceptionWhenNotLoggedIn();

            // The older response type is used here because the newer request inherits a Send that
            // casts to it.
            var response = new OcReadPersonalSettingsResponsev4_5_7();
            var request = new OcReadPersonalSettingsRequestv5_0_6(this.Authenticator.Cookie, this.Authenticator.BaseUrl);
            request.Send(response);
            return response.PersonalSettings;
        }

        public void ReadLinkForResettingPassword(string loginName)
        {
            var request = new OcReadLinkForResettingPasswordRequestv5_0_6(BaseUrl, loginName);
            request.Send();
        }

        private void ValidateAuthenticatorProvided()
        {
            if (this.Authenticator == null)
                throw new System.ArgumentNullException("Authenticator required but is not provided");
        }

        private OwnCloudAuthenticator Authenticator { get; set; }

        private string BaseUrl { get; set; }
    }
}
