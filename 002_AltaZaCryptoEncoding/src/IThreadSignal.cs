/*
 * Handle on a running operation that can be waited on or aborted and reports completion, success
 * and any collected exceptions.
 */
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
    public interface IThreadSignal
    {
        void Abort();
        System.Exception[] Exception { get; }
        WaitHandle AsyncWaitHandle { get; }
        bool TerminateSuccessfully { get; }
        bool IsCompleted { get; }
        
    }
}
