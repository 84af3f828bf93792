/*
 * Kinds of resource; 0 stands for unknown, so a default value means unknown.
 */
namespace AltaZa.DataStore
{
    public enum ResourceType
    {
        Unknown = 0,

        File = 1,
        Folder = 2
    }
}
