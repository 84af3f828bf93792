/*
 * Strikes out odd numbers that have small prime factors, so that a prime search runs costly
 * probabilistic tests on fewer candidates. A shared 9600-bit sieve finds the small odd primes
 * once. A search sieve then uses those primes to mark offsets above a base value that cannot be
 * prime. Retrieve tests only the offsets left unmarked.
 */
using System;
using System.Security.Cryptography;

namespace AltaZa.Maths 
{
    internal class BitSieve 
    {
        private long[] bits;

        private int length;

        /// <summary>
        /// Built once, when the type is first initialized, before any search sieve reads it.
        /// </summary>
        private static BitSieve smallSieve = new BitSieve();

        /// <summary>
        /// Bit i stands for the odd number 2i+1, and a set bit means composite; bit 0 is set
        /// because 1 is not prime.
        /// </summary>
        private BitSieve() 
        {
            length = 9600;
            bits = new long[UnitIndex(length - 1) + 1];
            Set(0);
            int nextIndex = 1;
            int nextPrime = 3;
            do 
            {
                // Starting at index i+p marks 3p, then 5p, and so on; for prime 3 at index 1 that
                // is indices 4, 7 and 10, meaning 9, 15 and 21.
                SieveSingle(length, nextIndex + nextPrime, nextPrime);
                nextIndex = SieveSearch(length, nextIndex + 1);
                nextPrime = 2 * nextIndex + 1;
            } while ((nextIndex > 0) && (nextPrime < length));
        }

        /// <summary>
        /// Here bit i stands for baseInt+2i+1. For each small prime p, the code treats the word
        /// left in b as the remainder r, so p-r is the first offset that makes the sum divisible by
        /// p; an even offset moves up by p to become odd. For base 100 and p 3, r is 1 and offset 2
        /// becomes 5, so bit 2 (105) is marked.
        /// </summary>
        internal BitSieve(BigInteger baseInt, int searchLen) 
        {
            bits = new long[UnitIndex(searchLen - 1) + 1];
            length = searchLen;
            int start = 0;
            int step = smallSieve.SieveSearch(smallSieve.length, start);
            int convertedStep = (step * 2) + 1;
            MutableBigInteger b = new MutableBigInteger();
            MutableBigInteger quotient = new MutableBigInteger();
            do
            {
                b.CopyValue(baseInt.mag);
                b.DivideOneWord(convertedStep, quotient);
                start = b.value[b.offset];
                start = convertedStep - start;
                if (start % 2 == 0)
                {
                    start += convertedStep;
                }
                SieveSingle(searchLen, (start - 1) / 2, convertedStep);
                step = smallSieve.SieveSearch(smallSieve.length, step + 1);
                convertedStep = (step * 2) + 1;
            } while (step > 0);
        }

        /// <summary>
        /// Each long holds 64 bits, so bit 70 lives in word 1.
        /// </summary>
        private static int UnitIndex(int bitIndex)
        {
            return BitSieve.UnsignedRightShift(bitIndex, 6);
        }

        private static long Bit(int bitIndex) 
        {
            return 1L << (bitIndex & ((1 << 6) - 1));
        }

        private bool Get(int bitIndex) 
        {
            int unitIndex = BitSieve.UnitIndex(bitIndex);
            return ((bits[unitIndex] & BitSieve.Bit(bitIndex)) != 0);
        }

        private void Set(int bitIndex) 
        {
            int unitIndex = BitSieve.UnitIndex(bitIndex);
            bits[unitIndex] |= BitSieve.Bit(bitIndex);
        }

        private int SieveSearch(int limit, int start) 
        {
            if(start >= limit) 
            {
                return -1;
            }
            int index = start;
            do
            {
                if (!Get(index))
                {
                    return index;
                }
                index++;
            } while (index < limit - 1);
            return -1;
        }

        private void SieveSingle(int limit, int start, int step)
        {
            while (start < limit) 
            {
                Set(start);
                start += step;
            }
        }

        internal BigInteger Retrieve(BigInteger initVal, int certainty, RandomNumberGenerator random)
        {
            int offset = 1;

            for (int i = 0; i < bits.Length; i++)
            {
                // Inverting the word turns unmarked bits into 1s; offset follows 2i+1 across bits,
                // and null is returned if no candidate passes.
                long nextLong = ~bits[i];
                for (int j = 0; j < 64; j++)
                {
                    if ((nextLong & 1) == 1)
                    {
                        BigInteger candidate = initVal.Add(BigInteger.ValueOf(offset));
                        if (candidate.PrimeToCertainty(certainty, random))
                        {
                            return candidate;
                        }
                    }
                    nextLong = BitSieve.UnsignedRightShift(nextLong, 1);
                    offset += 2;
                }
            }
            return null;
        }

        private static long UnsignedRightShift(long toShift, int shiftBy)
        {
            return ((long)((UInt64)toShift >> shiftBy));
        }

        private static int UnsignedRightShift(int toShift, int shiftBy)
        {
            return ((int)((UInt32)toShift >> shiftBy));
        }
    }
}
