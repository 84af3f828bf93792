namespace AltaZa.Asn1
{
    /// <summary>
    /// One entry of a flat pre-order element list: a primitive value, or the begin or end marker of
    /// a constructed value, with the children between the two markers. Elements made by the decoder
    /// carry a path of 0-based sibling indices from the root; an end marker carries the path of its
    /// begin marker. The encoder ignores paths, so one instance may occur in several lists.
    /// </summary>
    public abstract class Asn1Element
    {
        /// <summary>
        /// Identifier octet, or -1 for an element whose bytes are already a complete encoding.
        /// </summary>
        internal readonly int _identifier;

        private readonly byte[] _content;

        /// <summary>
        /// Null for a primitive, true for a begin marker, false for an end marker.
        /// </summary>
        internal readonly bool? _begin;

        /// <summary>
        /// Set only by the decoder.
        /// </summary>
        internal int[] _path;

        internal Asn1Element(int identifier, byte[] content)
        {
            _identifier = identifier;
            _content = content;
        }

        internal Asn1Element(int identifier, bool begin)
        {
            _identifier = identifier;
            _begin = begin;
        }

        /// <summary>
        /// Number of enclosing constructed values: 0 at the top level, i.e. the path length less one.
        /// </summary>
        public int depth
        {
            get { return _path.Length - 1; }
        }

        /// <summary>
        /// The 0-based sibling index at each level, from the root.
        /// </summary>
        public int[] GetPath()
        {
            return _path;
        }

        /// <summary>
        /// The path with its indices joined by '/', e.g. "0/1/0/3/1/0".
        /// </summary>
        public string GetPathAsString()
        {
            return string.Join("/", _path);
        }

        /// <summary>
        /// True when the whole path matches the pattern; a "*" component matches any one index.
        /// </summary>
        public bool MatchPath(string pattern)
        {
            string[] components = pattern.Split('/');
            if (components.Length != _path.Length)
                return false;
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] != "*" && components[i] != _path[i].ToString())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The content octets of a primitive; null for a begin or end marker.
        /// </summary>
        public object Value
        {
            get { return Content; }
        }

        internal virtual byte[] Content
        {
            get { return _content; }
        }
    }
}
