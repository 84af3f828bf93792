/*
 * Reads the changes since a sync token; because the token is passed by ref, the call can replace
 * it.
 */
using System.Collections.Generic;

namespace AltaZa.DataStore
{
    public interface ISyncable
    {
        IEnumerable<ChangeInfo> RetrieveFileChanges(ref string syncToken);
    }
}
