/*
 * Takes, refreshes and releases an exclusive application lock, with timeouts given in seconds.
 */
namespace AltaZa.DataStore
{
    public interface ILockable
    {
        LockToken ApplyApplicationExclusiveAccessLock(uint timeoutInSeconds);
        uint RefreshApplicationExclusiveAccessLock(uint timeoutInSeconds);
        void ApplyApplicationExclusiveAccessUnlock();
    }
}
