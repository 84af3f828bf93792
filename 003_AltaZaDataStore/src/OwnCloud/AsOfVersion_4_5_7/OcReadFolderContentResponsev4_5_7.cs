/*
 * Carries the entries that a folder-listing request extracts, set by its Send method.
 */
using System.Collections.Generic;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcReadFolderContentResponsev4_5_7 : IOcResponse
    {
        public IEnumerable<FileMetadata> Metadatas { get; set; }
    }
}
