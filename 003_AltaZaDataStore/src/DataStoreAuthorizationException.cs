/*
 * Exception for data-store authorization failures; each constructor only passes its arguments to
 * the matching Exception base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace AltaZa.DataStore
{
    #region class DataStoreAuthorizationException

    public class DataStoreAuthorizationException : Exception
    {
        public DataStoreAuthorizationException(string message) : base(message) {}

        public DataStoreAuthorizationException(string message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// Deserialization constructor, used when an instance is rebuilt from SerializationInfo.
        /// </summary>
        public DataStoreAuthorizationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    #endregion
}
