/*
 * Folder operations a store may offer: create a folder by path and get its ID, list the root or a
 * folder as file metadata, and delete by ID.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore
{
    public interface IFolderAware
    {
        string CreateNewFolder(string folderPath);
        IEnumerable<FileMetadata> ReadFolderContent(string folderId);
        IEnumerable<FileMetadata> ReadRootFolderContent();
        void DeleteFileOrFolder(string fileOrFolderId);
    }
}
