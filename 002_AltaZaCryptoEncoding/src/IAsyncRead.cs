/*
 * Caller-side contract that receives PlfData pieces, exposes a byte count and is told when the
 * operation ends.
 */
namespace AltaZa.Crypto.Encoding
{
    public interface IAsyncRead
    {
        int ByteCount { get; }
        void OperationTerminated();
        void PassDataToCaller(PlfData data);
    }
}
