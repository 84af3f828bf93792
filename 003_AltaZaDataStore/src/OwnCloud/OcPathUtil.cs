/*
 * Splits and checks slash-separated server paths. The two extractors find the last '/' and return
 * what comes before or after it, throwing ArgumentException for null, empty or separator-free
 * paths. ValidatePath rejects disallowed characters and, unless told otherwise, a segment named
 * shared.
 */
using System;
using System.Linq;

namespace AltaZa.DataStore.OwnCloud
{
    static class OcPathUtil
    {
        public static readonly char PathSeparator = '/';

        public static readonly char[] InvalidPathChar = new[] { '\\', '<', '>', ':', '\"', '|', '?', '*' };

        public static string ExtractParentFolderFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path cannot be empty string or null");

            var indexOfLastSeparator = path.LastIndexOf(PathSeparator);
            if (indexOfLastSeparator == -1)
                throw new ArgumentException("Path does not contain separator");

            // A separator at index 0 means the parent is the root, so "/docs" gives "/" rather
            // than an empty string, while "/a/b" gives "/a".
            return indexOfLastSeparator == 0 ? PathSeparator.ToString() : path.Substring(0, indexOfLastSeparator);
        }

        public static string ExtractFolderOrFileFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path cannot be empty string or null");

            var indexOfLastSeparator = path.LastIndexOf(PathSeparator);
            if (indexOfLastSeparator == -1)
                throw new ArgumentException("Path does not contain separator");

            // A trailing separator yields an empty name: "/a/" returns "".
            return path.Substring(indexOfLastSeparator + 1, path.Length - (indexOfLastSeparator + 1));
        }

        public static void ValidatePath(string path)
        {
            ValidatePath(path, false);
        }

        public static void ValidatePath(string path, bool excludeReservedKeyword)
        {
            foreach (var pathElement in path.Split(PathSeparator))
            {
                foreach (var pathElementChar in pathElement.ToCharArray())
                {
                    if (InvalidPathChar.Contains(pathElementChar))
                        throw new ArgumentException("Characters \\<>:\"|?* are disallowed");
                }

                // Each segment is trimmed and lower-cased first, so " Shared " is rejected too.
                // Empty segments from leading or doubled slashes pass.
                if (!excludeReservedKeyword && (pathElement.Trim().ToLower() == "shared"))
                    throw new ArgumentException("Shared is a reserved keyword and not allowed");
            }
        }
    }
}
