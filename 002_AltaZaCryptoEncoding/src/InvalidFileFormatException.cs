using System;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// The file is malformed or truncated: a short read, a size mismatch, a bad reserved field or
    /// count.
    /// </summary>
    public class InvalidFileFormatException : Exception
    {
        public InvalidFileFormatException(string message)
            : base(message)
        {
        }

        public InvalidFileFormatException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
