namespace AltaZa.Maths
{
    /// <summary>
    /// A magnitude held in value[offset] to value[offset + intLen - 1] as big-endian 32-bit words,
    /// which BitSieve divides in place.
    /// </summary>
    internal class MutableBigInteger
    {
        internal int[] value;

        internal int intLen;

        internal int offset;

        public MutableBigInteger()
        {
            value = new int[1];
            intLen = 0;
        }

        public void CopyValue(int[] val)
        {
            int len = val.Length;
            if (value.Length < len)
            {
                value = new int[len];
            }
            System.Array.Copy(val, 0, value, 0, len);
            intLen = len;
            offset = 0;
        }

        /// <summary>
        /// Divides this value by an unsigned word. The quotient goes into quotient, and this value
        /// is replaced by the remainder, which value[offset] then holds.
        /// </summary>
        public int DivideOneWord(int divisor, MutableBigInteger quotient)
        {
            ulong divisorLong = (uint)divisor;
            var quotientWords = new int[System.Math.Max(intLen, 1)];
            ulong remainder = 0;
            for (int i = 0; i < intLen; i++)
            {
                ulong dividend = (remainder << 32) | (uint)value[offset + i];
                quotientWords[i] = (int)(dividend / divisorLong);
                remainder = dividend % divisorLong;
            }
            quotient.CopyValue(quotientWords);

            value[offset] = (int)remainder;
            intLen = remainder == 0 ? 0 : 1;
            return (int)remainder;
        }
    }
}
