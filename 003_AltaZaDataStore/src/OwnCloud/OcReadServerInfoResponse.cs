/*
 * Carries the server version text that a server-info read fills in.
 */
namespace AltaZa.DataStore.OwnCloud
{
    class OcReadServerInfoResponse
    {
        public string ServerVersion { get; set; }
    }
}
