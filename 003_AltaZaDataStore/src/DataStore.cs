using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Newtonsoft.Json;

namespace AltaZa.DataStore
{
    /// <summary>
    /// Base for file storage backends. Callers dispose each instance when done, so derived classes
    /// release their resources in Dispose(bool).
    /// </summary>
    public abstract class DataStore : IDisposable
    {
        /// <summary>
        /// Create a new file to save
        /// </summary>
        public abstract Stream CreateNewFile(FileMetadata metadata);

        /// <summary>
        /// Open the file with the id
        /// The reader position is at the beginning of the file.
        /// </summary>
        public abstract Stream OpenFileForReading(string fileId);

        /// <summary>
        /// Read all files metadata
        /// </summary>
        public abstract IEnumerable<FileMetadata> ReadAllFileMetadata();

        /// <summary>
        /// (param notBeforeDateInLocalTime): Get all of the metadata that are later than this time (in local time)
        /// </summary>
        public abstract IEnumerable<FileMetadata> ReadFileMetadata(DateTime notBeforeDateInLocalTime);

        /// <summary>
        /// Get all the metadata of the given file ids
        /// </summary>
        public abstract IEnumerable<FileMetadata> ReadFileMetadata(IEnumerable<string> fileIds);

        public IEnumerable<FileMetadata> ReadFileMetadata(params string[] fileIds)
        {
            // AsEnumerable makes this call bind to the abstract IEnumerable overload. Passing the
            // array directly would pick this params overload again and recurse forever.
            return ReadFileMetadata(fileIds.AsEnumerable());
        }

        /// <summary>
        /// Save the metadadta into the existing file
        /// </summary>
        public abstract void UpdateFileMetadata(FileMetadata metadata);

        /// <summary>
        /// Update the file and open the file for writing
        /// The reader position is at the end of the file, and new written data will
        /// be appended to the end of the file.
        /// </summary>
        public abstract Stream OpenFileForUpdating(FileMetadata metadata);

        /// <summary>
        /// Delete the file
        /// </summary>
        public abstract void DeleteFile(IEnumerable<string> fileIds);

        public void DeleteFile(params string[] fileIds)
        {
            // AsEnumerable is needed here for the same reason, so the call reaches the abstract
            // overload rather than recursing.
            DeleteFile(fileIds.AsEnumerable());
        }

        /// <summary>
        /// Delete all files.
        /// </summary>
        public abstract void DeleteAllFiles();

        /// <summary>
        /// Get storage space info
        /// </summary>
        public abstract StorageSpaceInfo GetStorageSpace();

        public void Dispose()
        {
            this.Dispose(true);
			// Keeps a finalizer declared in a derived class from running after explicit disposal.
			GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does nothing here. Overrides release their resources; disposing is true when called from
        /// Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
		{
		}

        public abstract IEnumerable<DataStoreMethod> SupportedMethod { get; }
    }
}
