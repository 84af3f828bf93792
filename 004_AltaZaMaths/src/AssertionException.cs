/*
 * A plain exception type for failed assertions; each constructor only hands its arguments to the
 * matching Exception constructor and adds no state.
 */
using System;
using System.Runtime.Serialization;

namespace AltaZa.Maths
{
    public class AssertionException : Exception
    {
        public AssertionException()
            : base()
        {
        }

        public AssertionException(string message)
            : base(message)
        {
        }

        public AssertionException(string message, Exception innerException)
            : base(message, innerException)
        {
            
        }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data.
        /// </summary>
        public AssertionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            
        }
    }
}
