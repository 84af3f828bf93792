using System;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// PLF Fixed header
    /// </summary>
    public class PlfFixedHeader
    {
        /// <summary>
        /// Both are set only in the constructor and exposed read-only.
        /// </summary>
        private PlfMagicNumber _m;
        private PlfVersion _v;

        internal PlfFixedHeader(PlfMagicNumber m, PlfVersion v)
        {
            _m = m;
            _v = v;
        }

        /// <summary>
        /// Magic number of PLF version.
        /// </summary>
        public PlfMagicNumber MagicNumber
        {
            get { return _m; }
        }

        /// <summary>
        /// Version
        /// </summary>
        public PlfVersion Version
        {
            get { return _v; }
        }

        public override string ToString()
        {
            // The version text already starts with "Version:", so it gets no label here.
            return String.Format("Magic Number: {0}, {1}", _m.ToString(), _v.ToString());
        }
    }

    /// <summary>
    /// PLF Version. Contains minor and major version.
    /// </summary>
    public sealed class PlfVersion
    {
        int _major;
        int _minor;

        internal PlfVersion(int major, int minor)
        {
            _major = major;
            _minor = minor;
        }

        /// <summary>
        /// Returns major version.
        /// </summary>
        public int Major
        {
            get { return _major; }
        }

        /// <summary>
        /// Returns minor version.
        /// </summary>
        public int Minor
        {
            get { return _minor; }
        }

        public override string ToString()
        {
            return String.Format("Version: {0}.{1}", _major.ToString(), _minor.ToString());
        }
    }
}
