/*
 * Holds the folder id that the create-folder request sets after success.
 */
namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcCreateNewFolderResponsev4_5_7 : IOcResponse
    {
        public string FolderId { get; set; }
    }
}
