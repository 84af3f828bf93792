using System;
using System.Collections.Generic;
using System.Linq;

namespace AltaZa.Util.Web
{
    /// <summary>
    /// Builds an application/x-www-form-urlencoded body. Keys are written as given, values are
    /// percent-encoded as UTF-8, and a key assigned again keeps every value ("k=a&amp;k=b").
    /// </summary>
    public class UrlEncodedBodyBuilder
    {
        public UrlEncodedBodyBuilder()
        {
            Params = new ParamList();
        }

        public ParamList Params { get; private set; }

        public override string ToString()
        {
            return string.Join("&", Params.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }

        /// <summary>
        /// The key and value pairs in the order they were assigned.
        /// </summary>
        public class ParamList : List<KeyValuePair<string, string>>
        {
            public string this[string key]
            {
                set { Add(new KeyValuePair<string, string>(key, value)); }
            }
        }
    }
}
