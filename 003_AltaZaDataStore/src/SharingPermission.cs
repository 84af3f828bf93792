/*
 * Bit flags for what a sharing party may do, combined with |.
 */
using System;

namespace AltaZa.DataStore
{
    [Flags]
    public enum SharingPermission
    {
        AllowRead = 1 << 0,
        AllowUpdate = 1 << 1,
        AllowCreate = 1 << 2,
        AllowDelete = 1 << 3,
        AllowShare = 1 << 4,

        /// <summary>
        /// The file set leaves out AllowCreate: 1|2|8|16 = 27, while the folder set adds 4 to make
        /// 31.
        /// </summary>
        AllowAllForFileSharing = AllowRead | AllowUpdate | AllowDelete | AllowShare,
        AllowAllForFolderSharing = AllowRead | AllowUpdate | AllowCreate | AllowDelete | AllowShare,
    }
}
