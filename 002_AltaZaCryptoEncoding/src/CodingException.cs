using System;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// An internal invariant of the encoding code is broken; it signals a programming error, not
    /// bad input.
    /// </summary>
    public class CodingException : Exception
    {
        public CodingException()
        {
        }
    }
}
