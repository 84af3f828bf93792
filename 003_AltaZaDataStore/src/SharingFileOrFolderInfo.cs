/*
 * Describes one sharing entry: the party, whether it is the owner and its permission. The setters
 * are internal, so only code inside the assembly sets them.
 */
namespace AltaZa.DataStore
{
    public class SharingFileOrFolderInfo
    {
        public bool SharingPartyIsOwner { get; internal set; }

        public SharingPartyInfo SharingPartyInfo { get; internal set; }

        public SharingPermission SharingPermission { get; internal set; }

        public override string ToString()
        {
            return this.SharingPartyInfo.ToString() + ", IsOwner: " + this.SharingPartyIsOwner + " SharingPermission: " + this.SharingPermission.ToString();
        }
    }
}
