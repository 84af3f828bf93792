/*
 * Holds the user information list that a user read request fills in.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcReadUserResponsev5_0_6 : IOcResponse
    {
        public IEnumerable<OwnCloudUserInfo> UserInfo { get; set; }
    }
}
