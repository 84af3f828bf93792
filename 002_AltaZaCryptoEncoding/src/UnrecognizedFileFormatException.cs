using System;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// The file's magic number or version is not one this code reads.
    /// </summary>
    public class UnrecognizedFileFormatException : Exception
    {
        public UnrecognizedFileFormatException(string message)
            : base(message)
        {
        }
    }
}
