/*
 * Receives the personal settings that a settings-read request fills in.
 */
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcReadPersonalSettingsResponsev4_5_7 : IOcResponse
    {
        public OwnCloudPersonalSettings PersonalSettings { get; set; }
    }
}
