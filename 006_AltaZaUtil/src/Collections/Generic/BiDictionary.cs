using System.Collections.Generic;

namespace AltaZa.Util.Collections.Generic
{
    /// <summary>
    /// A one-to-one map that is looked up from either side. A lookup miss throws
    /// KeyNotFoundException.
    /// </summary>
    public class BiDictionary<TFirst, TSecond>
    {
        private readonly Dictionary<TFirst, TSecond> _firstToSecond = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _secondToFirst = new Dictionary<TSecond, TFirst>();

        public void Add(TFirst first, TSecond second)
        {
            _firstToSecond.Add(first, second);
            _secondToFirst.Add(second, first);
        }

        public TSecond GetByFirst(TFirst first)
        {
            return _firstToSecond[first];
        }

        public TFirst GetBySecond(TSecond second)
        {
            return _secondToFirst[second];
        }
    }
}
