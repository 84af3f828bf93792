/*
 * Personal account operations: changing the password, setting the email address, reading the
 * settings, and a reset-link call that takes a login name.
 */
namespace AltaZa.DataStore.OwnCloud
{
    public interface IOwnCloudDataStoreAdministration
    {
        void ChangePersonalPassword(string oldPassword, string newPassword);
        void SetPersonalEmailAddress(string emailAddress);
        OwnCloudPersonalSettings ReadPersonalSettings();
        void ReadLinkForResettingPassword(string loginName);
    }
}
