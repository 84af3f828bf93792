/*
 * Extension methods that narrow a folder listing to one resource type, such as
 * ResourceType.Folder.
 */
using System.Collections.Generic;
using System.Linq;

namespace AltaZa.DataStore.OwnCloud
{
    public static class DataStoreExtension
    {
        public static IEnumerable<FileMetadata> ReadRootFolderContent(this IFolderAware folderAware, ResourceType wantedType)
        {
            // The listing call runs now, but Where is deferred, so items are filtered only as the
            // result is enumerated.
            return folderAware.ReadRootFolderContent().Where(resource => resource.Type == wantedType);
        }

        public static IEnumerable<FileMetadata> ReadFolderContent(this IFolderAware folderAware, string folderId, ResourceType wantedType)
        {
            return folderAware.ReadFolderContent(folderId).Where(resource => resource.Type == wantedType);
        }
    }
}
