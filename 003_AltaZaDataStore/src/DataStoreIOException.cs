/*
 * Gives data store failures their own IOException subtype; each constructor passes its arguments
 * unchanged to the base, including the serialization form used when the exception is deserialized.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace AltaZa.DataStore
{
    public class DataStoreIOException : IOException
    {
        public DataStoreIOException(string message)
            : base(message)
        {
        }

        public DataStoreIOException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DataStoreIOException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
