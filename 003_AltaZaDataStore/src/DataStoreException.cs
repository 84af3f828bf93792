using System;
using System.Runtime.Serialization;

namespace AltaZa.DataStore
{
    /// <summary>
    /// The server answered with an unexpected reply or reported a failure.
    /// </summary>
    public class DataStoreException : Exception
    {
        public DataStoreException(string message)
            : base(message)
        {
        }

        public DataStoreException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DataStoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
