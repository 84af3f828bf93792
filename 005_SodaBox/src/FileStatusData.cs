using AltaZa.DataStore;

namespace SodaBox
{
    /// <summary>
    /// One entry of FileListCacheStore: a cloud file with its status ("New", "Downloaded" or
    /// "Deleted"), and what the last refresh read of it from the cloud.
    /// </summary>
    public class FileStatusData
    {
        public FileStatusData(string fileId, string fileName, string status)
        {
            FileId = fileId;
            Name = fileName;
            Status = status;
        }

        public string FileId { get; private set; }

        public string Name { get; private set; }

        public string Status { get; set; }

        /// <summary>
        /// Set when the last refresh found the file on the cloud.
        /// </summary>
        public bool HasChecked { get; set; }

        public FileMetadata Metadata { get; set; }

        public string Sender { get; set; }
    }
}
