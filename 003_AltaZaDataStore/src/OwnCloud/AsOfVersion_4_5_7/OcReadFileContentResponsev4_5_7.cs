/*
 * Holds the stream that a file-content request leaves for its caller.
 */
using System.IO;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcReadFileContentResponsev4_5_7 : IOcResponse
    {
        public Stream ContentStream { get; set; }
    }
}
