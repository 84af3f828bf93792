/*
 * Holds the file ID that a create-file request fills in when it is sent.
 */
namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcCreateNewFileResponsev4_5_7 : IOcResponse
    {
        public string FileId { get; set; }
    }
}
