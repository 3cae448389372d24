/*
 * Computes bit widths for packed integers: LengthUb returns the position of the highest set bit of
 * an unsigned value, and LengthSb returns that position plus a sign bit.
 */
namespace SwfLibrary.Utils
{
    internal class BitUtil
    {
        /// <summary>
        /// Example: 5 (binary 101) gives 3. A value of 0 gives 1, so the width is never zero.
        /// </summary>
        public static byte LengthUb(uint value)
        {
            for (byte length = 32; length > 0; length--)
            {
                if ((value & (1 << (length - 1))) != 0)
                    return length;
            }
            return 1;
        }

        /// <summary>
        /// Only bits 0–29 are scanned before the sign bit is added. For example, 5 gives 3+1 = 4,
        /// and 0 gives 0+1 = 1.
        /// </summary>
        public static byte LengthSb(int value)
        {
            byte length = 31;
            for (; length > 0; length--)
            {
                if ((value & (1 << (length - 1))) != 0)
                    break;
            }
            return (byte) (length + 1);
        }
    }
}
