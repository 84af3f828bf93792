/*
 * Holds the sharing party details that a sharing-party read request fills in.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    class OcReadSharingPartyInfoResponsev4_5_7 : IOcResponse
    {
        public IEnumerable<SharingPartyInfo> SharingPartyInfos { get; set; }
    }
}
