/*
 * Kinds of sharing target; the values are explicit and skip 2.
 */
namespace AltaZa.DataStore
{
    public enum SharingType
    {
        User = 0,
        Group = 1,
        Link = 3,
        Email = 4
    }
}
