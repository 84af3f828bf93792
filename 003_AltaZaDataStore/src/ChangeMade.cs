/*
 * Names three kinds of change to an item: new, updated or deleted.
 */
namespace AltaZa.DataStore
{
    public enum ChangeMade
    {
        New = 0,
        Updated = 1,
        Deleted = 2
    }
}
