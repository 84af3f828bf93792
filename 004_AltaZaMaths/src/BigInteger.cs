using System;
using System.Security.Cryptography;

namespace AltaZa.Maths
{
    /// <summary>
    /// An immutable signed integer of any size, with the members NAF and BitSieve use. The value
    /// is held in System.Numerics.BigInteger.
    /// </summary>
    public sealed class BigInteger : IComparable<BigInteger>
    {
        public static readonly BigInteger ONE = new BigInteger(1);

        public static readonly BigInteger TWO = new BigInteger(2);

        private readonly System.Numerics.BigInteger _value;

        private BigInteger(System.Numerics.BigInteger value)
        {
            _value = value;
        }

        /// <summary>
        /// The magnitude as big-endian 32-bit words, most significant first, with no leading zero
        /// word; zero has none.
        /// </summary>
        internal int[] mag
        {
            get
            {
                // Little-endian two's complement bytes of the absolute value, with a sign byte
                // that may add one zero byte.
                byte[] bytes = System.Numerics.BigInteger.Abs(_value).ToByteArray();
                int significant = bytes.Length;
                while (significant > 0 && bytes[significant - 1] == 0)
                {
                    significant--;
                }
                var words = new int[(significant + 3) / 4];
                for (int i = 0; i < significant; i++)
                {
                    words[words.Length - 1 - i / 4] |= bytes[i] << (8 * (i % 4));
                }
                return words;
            }
        }

        public static BigInteger ValueOf(long value)
        {
            return new BigInteger(value);
        }

        public BigInteger Add(BigInteger other)
        {
            return new BigInteger(_value + other._value);
        }

        public BigInteger Pow(int exponent)
        {
            return new BigInteger(System.Numerics.BigInteger.Pow(_value, exponent));
        }

        /// <summary>
        /// The remainder in [0, m); m must be positive.
        /// </summary>
        public BigInteger Mod(BigInteger m)
        {
            if (m._value.Sign <= 0)
            {
                throw new ArithmeticException("BigInteger: modulus not positive");
            }
            var remainder = System.Numerics.BigInteger.Remainder(_value, m._value);
            return new BigInteger(remainder.Sign < 0 ? remainder + m._value : remainder);
        }

        public int Signum()
        {
            return _value.Sign;
        }

        /// <summary>
        /// The number of bits of the minimal two's complement form, less the sign bit; 0 for zero.
        /// </summary>
        public int BitLength()
        {
            var magnitude = _value.Sign < 0 ? -(_value + 1) : _value;
            int length = 0;
            while (!magnitude.IsZero)
            {
                magnitude >>= 1;
                length++;
            }
            return length;
        }

        /// <summary>
        /// Tests a bit of the two's complement form, so negative values have infinitely many high
        /// bits set.
        /// </summary>
        public bool TestBit(int n)
        {
            if (n < 0)
            {
                throw new ArithmeticException("Negative bit address");
            }
            return !((_value >> n) & System.Numerics.BigInteger.One).IsZero;
        }

        /// <summary>
        /// Exactly -1, 0 or 1.
        /// </summary>
        public int CompareTo(BigInteger other)
        {
            return Math.Sign(_value.CompareTo(other._value));
        }

        /// <summary>
        /// The low 32 bits in two's complement.
        /// </summary>
        public int IntValue()
        {
            return (int)(uint)(_value & uint.MaxValue);
        }

        /// <summary>
        /// Miller-Rabin with random bases: false means composite, true means prime with an error
        /// probability below 2^-certainty.
        /// </summary>
        internal bool PrimeToCertainty(int certainty, RandomNumberGenerator random)
        {
            var n = System.Numerics.BigInteger.Abs(_value);
            if (n < 2)
            {
                return false;
            }
            if (n < 4)
            {
                return true;
            }
            if (n.IsEven)
            {
                return false;
            }

            var nMinusOne = n - 1;
            var d = nMinusOne;
            int s = 0;
            while (d.IsEven)
            {
                d >>= 1;
                s++;
            }

            // Each round lets a composite pass with probability at most 1/4.
            int rounds = Math.Max(1, (certainty + 1) / 2);
            var buffer = new byte[n.ToByteArray().Length + 1];
            for (int round = 0; round < rounds; round++)
            {
                random.GetBytes(buffer);
                buffer[buffer.Length - 1] = 0;
                // A base in [2, n-2].
                var a = new System.Numerics.BigInteger(buffer) % (n - 3) + 2;
                var x = System.Numerics.BigInteger.ModPow(a, d, n);
                if (x.IsOne || x == nMinusOne)
                {
                    continue;
                }
                bool witnessFound = true;
                for (int r = 1; r < s; r++)
                {
                    x = System.Numerics.BigInteger.ModPow(x, 2, n);
                    if (x == nMinusOne)
                    {
                        witnessFound = false;
                        break;
                    }
                }
                if (witnessFound)
                {
                    return false;
                }
            }
            return true;
        }

        public static BigInteger operator -(BigInteger left, BigInteger right)
        {
            return new BigInteger(left._value - right._value);
        }

        /// <summary>
        /// Arithmetic shift: rounds towards negative infinity.
        /// </summary>
        public static BigInteger operator >>(BigInteger value, int shift)
        {
            return new BigInteger(value._value >> shift);
        }
    }
}
