using System.Runtime.Serialization;

namespace AltaZa.DataStore
{
    /// <summary>
    /// An exception indicating a data store lock exception.
    /// </summary>
    [global::System.Serializable]
    public class DataStoreLockException : global::System.Exception
    {
        /// <summary>
        /// A new DataStoreLockException.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public DataStoreLockException(string message) : base(message)
        {
        }

        /// <summary>
        /// A new DataStoreLockException.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public DataStoreLockException(string message, global::System.Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// A new DataStoreLockException.
        /// </summary>
        /// <param name="info">The serialization info for the exception.</param>
        /// <param name="context">The serialization context for the exception.</param>
        public DataStoreLockException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
