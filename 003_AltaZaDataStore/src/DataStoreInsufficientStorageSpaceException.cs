/*
 * An IOException subtype that signals a lack of storage space in the data store; its three
 * constructors only pass a message, an inner exception or serialization data to the base class.
 */
using System;

namespace AltaZa.DataStore
{
    public class DataStoreInsufficientStorageSpaceException : System.IO.IOException
    {
        public DataStoreInsufficientStorageSpaceException(string message)
            : base(message)
        {
        }

        public DataStoreInsufficientStorageSpaceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DataStoreInsufficientStorageSpaceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
