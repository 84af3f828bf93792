/*
 * Administrator operations over the server's user list: reading users and groups, creating and
 * deleting users, and changing group membership, quota and passwords. Every method first requires
 * an active login on the shared authenticator. It then builds one request object from the
 * authenticator's cookie and the base URL given at construction; calls that change data also pass
 * the authenticator's request token. Reads return whatever the response object holds after Send.
 */
using System.Collections.Generic;
using System.Linq;
using AltaZa.Util.Web;
namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcDataStoreAdministratorAdministrationv5_0_6 : IOwnCloudDataStoreAdministratorAdministration
    {
        /// <summary>
        /// The base URL is taken separately from the authenticator, so requests go to this URL even
        /// if the authenticator was built for another.
        /// </summary>
        public OcDataStoreAdministratorAdministrationv5_0_6(OwnCloudAuthenticator authenticator, string baseUrl)
        {
            Authenticator = authenticator;
            BaseUrl = baseUrl;
        }

        public IEnumerable<OwnCloudUserInfo> ReadUsers()
        {
            // Reads send only the cookie; the request token is not needed for them.
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var response = new OcReadUserResponsev5_0_6();
            var request = new OcReadUserRequestv5_0_6(Authenticator.Cookie, BaseUrl);
            request.Send(response);
            return response.UserInfo;
        }

        public IEnumerable<string> ReadUserGroups()
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var response = new OcReadUserGroupResponsev5_0_6();
            var request = new OcReadUserGroupRequestv5_0_6(Authenticator.Cookie, BaseUrl);
            request.Send(response);
            return response.UserGroup;
        }

        public void ToggleOrCreateNewUserGroup(string loginName, string userGroup)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcToggleOrCreateNewUserGroupRequestv5_0_6(Authenticator.Cookie, Authenticator.RequestToken, BaseUrl, loginName, userGroup);
            request.Send();
        }

        public void CreateUser(string loginName, string password)
        {
            // Delegates with an empty group list, so no group is sent with the new user.
            CreateUser(loginName, password, Enumerable.Empty<string>());
        }

        public void CreateUser(string loginName, string password, IEnumerable<string> userGroup)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcCreateUserRequestv5_0_6(Authenticator.Cookie, Authenticator.RequestToken, BaseUrl, loginName, password, userGroup);
            request.Send();
        }

        /// <summary>
        /// The quota goes to the request as a raw byte count, unlike the unit strings that are
        /// parsed when users are read.
        /// </summary>
        public void ChangeUserQuota(string loginName, long quotaInBytes)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcChangeUserQuotaRequestv5_0_6(Authenticator.Cookie, Authenticator.RequestToken, BaseUrl, loginName, quotaInBytes);
            request.Send();
        }

        public void ChangeUserPassword(string loginName, string newPassword)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcForceChangePasswordRequestv5_0_6(Authenticator.Cookie, Authenticator.RequestToken, BaseUrl, loginName, newPassword);
            request.Send();
        }

        public void DeleteUser(string loginName)
        {
            Authenticator.ThrowExceptionWhenNotLoggedIn();
            var request = new OcDeleteUserRequestv5_0_6(Authenticator.Cookie, Authenticator.RequestToken, BaseUrl, loginName);
            request.Send();
        }

        private OwnCloudAuthenticator Authenticator { get; set; }
        
        private string BaseUrl { get; set; }
    }
}
