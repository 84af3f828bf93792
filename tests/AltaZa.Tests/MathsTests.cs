/*
 * Checks the NAF type: building signed digits of a BigInteger for a given window width, reading
 * them by index with index 0 the most significant, splitting them into fixed-width parts and
 * rejecting invalid input.
 */
using System;
using System.Linq;
using AltaZa.Maths;
using Xunit;

namespace AltaZa.Tests
{
    public class MathsTests
    {
        [Fact]
        public void WindowedNafGivesTheNumberBack()
        {
            // Index 0 is the most significant digit: 1·8 + 0·4 + 0·2 − 1·1 = 7.
            var naf = new NAF(BigInteger.ValueOf(7), 3);

            // 7 = 8 - 1: the odd residue 7 mod 8 lies above 3 and becomes -1.
            Assert.Equal(new[] { 1, 0, 0, -1 }, Enumerable.Range(0, naf.Length).Select(i => naf[i]).ToArray());
            Assert.Equal(7, naf.ToInt);

            var large = new NAF(BigInteger.ValueOf(1000003), 4);
            Assert.Equal(1000003, large.ToInt);
            // The digits are odd and at most 2^(w-1) in size, and a nonzero digit is followed by at
            // least w-1 zeros.
            var digits = Enumerable.Range(0, large.Length).Select(i => large[i]).ToArray();
            // Skip(i + 1).Take(3) looks at the next three digits toward the least significant end;
            // near the end fewer remain, and All over them still passes.
            for (int i = 0; i < digits.Length; i++)
            {
                if (digits[i] == 0)
                {
                    continue;
                }
                Assert.True(digits[i] % 2 != 0 && digits[i] >= -8 && digits[i] <= 7);
                Assert.True(digits.Skip(i + 1).Take(3).All(d => d == 0));
            }
        }

        [Fact]
        public void SplitPadsWithLeadingZeros()
        {
            // The four digits 1, 0, 0, −1 are padded at the front to six and then cut into 0, 0, 1
            // and 0, 0, −1.
            var parts = new NAF(BigInteger.ValueOf(7), 3).Split(3);

            Assert.Equal(2, parts.Length);
            Assert.Equal(new[] { 0, 0, 1 }, new[] { parts[0][0], parts[0][1], parts[0][2] });
            Assert.Equal(new[] { 0, 0, -1 }, new[] { parts[1][0], parts[1][1], parts[1][2] });
            // The parts recombine with weight 2^3 for the upper one: 1·8 + (−1) = 7.
            Assert.Equal(8 - 1, parts[0].ToInt * 8 + parts[1].ToInt);
        }

        [Fact]
        public void InvalidDigitsAndNegativeNumbersAreRejected()
        {
            // The digit-array constructor refuses both a digit of 2 and two adjacent nonzero
            // digits; the BigInteger constructor refuses a negative number.
            Assert.Throws<ArgumentException>(() => new NAF(new[] { 1, 0, 2 }));
            Assert.Throws<ArgumentException>(() => new NAF(new[] { 1, -1, 0 }));
            Assert.Throws<ArgumentException>(() => new NAF(BigInteger.ValueOf(-5)));
        }
    }
}
