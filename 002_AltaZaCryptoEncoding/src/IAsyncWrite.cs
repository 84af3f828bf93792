/*
 * Caller-side contract that supplies PlfData on request and is told when the operation ends.
 */
namespace AltaZa.Crypto.Encoding
{
    public interface IAsyncWrite
    {
        void OperationTerminated();
        PlfData GetDataFromCaller();
    }
}
