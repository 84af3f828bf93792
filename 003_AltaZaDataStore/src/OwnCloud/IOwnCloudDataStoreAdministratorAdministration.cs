/*
 * Administrator operations on other accounts: listing users and groups, toggling or creating group
 * membership, creating users with or without groups, and changing a user's quota or password, or
 * deleting the user.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore.OwnCloud
{
    public interface IOwnCloudDataStoreAdministratorAdministration
    {
        IEnumerable<OwnCloudUserInfo> ReadUsers();
        IEnumerable<string> ReadUserGroups();
        void ToggleOrCreateNewUserGroup(string loginName, string userGroup);
        void CreateUser(string loginName, string password);
        void CreateUser(string loginName, string password, IEnumerable<string> userGroup);
        void ChangeUserQuota(string loginName, long quotaInBytes);
        void ChangeUserPassword(string loginName, string newPassword);
        void DeleteUser(string loginName);
    }
}
