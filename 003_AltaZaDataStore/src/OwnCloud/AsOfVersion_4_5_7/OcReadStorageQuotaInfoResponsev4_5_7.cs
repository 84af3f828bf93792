/*
 * Result holder a request fills with storage space figures for its caller.
 */
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcReadStorageQuotaInfoResponsev4_5_7 : IOcResponse
    {
        public StorageSpaceInfo StorageSpaceInfo{ get; set; }       
    }
}
