/*
 * Holds the personal settings read from the server; only the email address is kept.
 */
namespace AltaZa.DataStore.OwnCloud
{
    public class OwnCloudPersonalSettings
    {
        public string EmailAddress { get; internal set; }

        public override string ToString()
        {
            return "Email Address: " + EmailAddress;
        }
    }
}
