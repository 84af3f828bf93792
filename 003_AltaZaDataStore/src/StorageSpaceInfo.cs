/*
 * Reports total storage and free storage in bytes; the setters are internal, so only this assembly
 * fills them in. ToString prints both raw byte counts.
 */
namespace AltaZa.DataStore
{
    public class StorageSpaceInfo
    {
        public long AllocatedPlusUnallocatedInBytes { get; internal set; }
        public long UnallocatedInBytes { get; internal set; }

        public override string ToString()
        {
            return "AllocatedPlusUnallocated: " + AllocatedPlusUnallocatedInBytes + " Unallocated: " + UnallocatedInBytes;
        }
    }
}
