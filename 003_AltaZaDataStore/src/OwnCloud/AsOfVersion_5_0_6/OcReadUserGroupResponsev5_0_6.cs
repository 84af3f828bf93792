/*
 * Result object carrying a sequence of user group names.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6 {
    class OcReadUserGroupResponsev5_0_6 : IOcResponse {
        public IEnumerable<string> UserGroup { get; set; }
    }
}
