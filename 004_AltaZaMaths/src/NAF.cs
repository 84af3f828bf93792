/*
 * Holds a number in signed-digit non-adjacent form of width w, most significant digit first, in an
 * array that is never changed after construction. Digits come either from a caller's array,
 * checked for range and adjacency, or from a non-negative BigInteger, converted by repeatedly
 * taking the signed remainder modulo 2^w of the odd value. ToInt converts back and caches the
 * result, and Split cuts the digits into fixed-length NAF parts that keep the window.
 */
using System;
using System.Collections.Generic;

namespace AltaZa.Maths
{
    public class NAF
    {
        private int _window;
        private readonly int[] _array;

        public NAF(int[] naf)
            : this(naf, 2)
        {
        }

        /// <summary>
        /// Skips validation; Split uses it for parts cut from an already built NAF, and the copy
        /// stops each part from sharing Split's reused buffer.
        /// </summary>
        private NAF(int window, int[] naf)
        {
            _array = new int[naf.Length];
            Array.Copy(naf, _array, naf.Length);
            _window = window;
        }

        public NAF(int[] naf, int window)
        {
            #region Check if naf is valid

            // Allowed digits run from -2^(w-1) to 2^(w-1)-1, which for window 2 is -2 to 1; the
            // loop also rejects two adjacent non-zero digits.
            var min = -(int) (Math.Pow(2, window - 1));
            var max = -min - 1;

            var consecutiveNonZeros = 0;
            foreach (var t in naf)
            {
                if (t < min || t > max)
                {
                    throw new ArgumentException("Invalid NAF");
                }
                if (t == 0)
                {
                    consecutiveNonZeros = 0;
                    continue;
                }
                consecutiveNonZeros += 1;
                if (consecutiveNonZeros >= 2)
                {
                    throw new ArgumentException("Invalid NAF");
                }
            }

            #endregion

            _array = new int[naf.Length];
            Array.Copy(naf, _array, naf.Length);
            _window = window;
        }

        public NAF(BigInteger bigInteger)
            : this(bigInteger, 2)
        {
        }

        public NAF(BigInteger bigInteger, int window)
        {
            if (bigInteger.Signum() == -1)
            {
                throw new ArgumentException("BigInteger must not be negative");    
            }

            if (window < 2 || window > 255)
            {
                throw new ArgumentOutOfRangeException("Window must be between 2 to 255 inclusive");
            }

            var values = new List<int>(bigInteger.BitLength() + 1);

            var one = BigInteger.ONE;
            var two = BigInteger.TWO;
            var twoPowWMinusOne = two.Pow(window - 1) - one;
            var twoPowW = two.Pow(window);

            // Digits come out least significant first. An odd value takes its remainder mod 2^w,
            // moved into the negative half when it is above 2^(w-1)-1, and subtracting it makes
            // the value divisible by 2^w, so the next w-1 digits are zero. For 7 with window 2: 7
            // mod 4 is 3, giving -1 and value 8, then 0, 0 and finally 1.
            for (var val = bigInteger; val.CompareTo(one) >= 0; val = val >> 1)
            {
                if (val.TestBit(0))
                {

                    #region Add to list

                    var mod = val.Mod(twoPowW);
                    if (mod.CompareTo(twoPowWMinusOne) == 1)
                    {
                        mod -= twoPowW;
                    }

                    values.Add(mod.IntValue());
                    val -= mod;

                    #endregion
                }
                else
                {
                    values.Add(0);
                }
            }

            // Reversing puts the most significant digit at index 0, so 7 becomes 1 0 0 -1.
            values.Reverse();
            _array = values.ToArray();
            _window = window;
        }

        public int this[int index]
        {
            get { return _array[index]; }
        }

        public int Length
        {
            get { return _array.Length; }
        }

        /// <summary>
        /// Caching is sound because _array is never changed after construction.
        /// </summary>
        private int? _cachedIntValue = null;

        public int ToInt
        {
            get
            {
                #region Check for cached value

                if (_cachedIntValue != null)
                {
                    return _cachedIntValue.Value;
                }

                #endregion

                var value = 0;

                #region Convert to int

                // The digit at index k weighs 2 to the power Length-1-k, so 1 0 0 -1 gives 8-1=7.
                for (var i = _array.Length - 1; i >= 0; i--)
                {
                    value += (int) Math.Pow(2, i)*_array[_array.Length - 1 - i];
                }

                _cachedIntValue = value;

                #endregion

                return value;
            }
        }

        /// <summary>
        /// Pad with leading zeroes and split the digits into NAF parts, each of length "bitLength"
        /// </summary>
        public NAF[] Split(int bitLength)
        {
            if (bitLength < 1)
            {
                throw new ArgumentException("Bitlength must be greater than zero");
            }

            // With length 5 and bitLength 3, one zero is prepended, giving two parts of three
            // digits; with length 6 none is.
            var numberOfZeroes = (bitLength - (_array.Length % bitLength)) % bitLength;
            var newArray = new int[_array.Length + numberOfZeroes];
            Array.Copy(_array, 0, newArray, numberOfZeroes, _array.Length);

            var splitNAF = new NAF[newArray.Length/bitLength];

            // One buffer serves every part; the private constructor copies it before the next part
            // overwrites it.
            var temp = new int[bitLength];
            for (var i = 0; i < newArray.Length; i++)
            {
                temp[i%bitLength] = newArray[i];
                if ((i + 1) % bitLength == 0)
                {
                    // Parts come out most significant first and keep this NAF's window.
                    splitNAF[((i + 1) / bitLength) - 1] = new NAF(_window, temp);
                }
            }
            
            return splitNAF;
        }

        public override string ToString()
        {
            var str = "";
            foreach (var i in _array)
            {
                str += String.Format("{0} ", i);
            }
            return str;
        }

        public int Window
        {
            get { return _window; }
        }
    }
}
