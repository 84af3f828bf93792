using System;

namespace AltaZa.Util
{
    /// <summary>
    /// Guid parsing helpers.
    /// </summary>
    public static class GuidExtension
    {
        /// <summary>
        /// True when the string is a Guid; with withoutHyphens it must be the 32 hex digits form
        /// ("n"), otherwise the hyphenated form ("d").
        /// </summary>
        public static bool TryParse(string s, bool withoutHyphens)
        {
            Guid guid;
            return Guid.TryParseExact(s, withoutHyphens ? "N" : "D", out guid);
        }
    }
}
