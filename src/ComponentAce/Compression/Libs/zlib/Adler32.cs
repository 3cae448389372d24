/*
 * Computes a running Adler-32 checksum over a byte range, continuing from an earlier checksum
 * value. Two sums are kept: s1 adds up the bytes and s2 adds up the successive s1 values. Both are
 * reduced modulo 65521 only after each block of at most NMAX bytes, not after every byte.
 */
namespace ComponentAce.Compression.Libs.zlib
{
    internal sealed class Adler32
    {
        // largest prime smaller than 65536

        private const int BASE = 65521;
        // NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1

        private const int NMAX = 5552;


        /// <summary>
        /// Splits the incoming checksum into s1 (low 16 bits) and s2 (high 16 bits), folds in len
        /// bytes from index, and packs the sums back. For example, starting from 1 and adding the
        /// single byte 97 gives s1 = 98 and s2 = 98, so the result is (98 &lt;&lt; 16) | 98. A len
        /// of zero or less returns the packed input sums unchanged.
        /// </summary>
        internal long adler32(long adler, byte[] buf, int index, int len)
        {
            if (buf == null)
            {
                // A null buffer yields 1, the starting checksum value, whatever adler was passed
                // in.
                return 1L;
            }

            long s1 = adler & 65535;
            long s2 = (adler >> 16) & 65535;
            int k;

            while (len > 0)
            {
                // Takes at most NMAX bytes per pass, so the sums stay within the 32-bit bound
                // given above before the next modulo.
                k = len < NMAX ? len : NMAX;
                len -= k;
                // Unrolled loop that handles 16 bytes per iteration while at least 16 remain in
                // the block.
                while (k >= 16)
                {
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    s1 += (buf[index++] & 0xff); s2 += s1;
                    k -= 16;
                }
                // Adds the remaining 0 to 15 bytes of the block one at a time.
                if (k != 0)
                {
                    do
                    {
                        s1 += (buf[index++] & 0xff);
                        s2 += s1;
                    }
                    while (--k != 0);
                }
                // Reduces both sums once per block, which keeps them below BASE at the start of
                // each next block.
                s1 %= BASE;
                s2 %= BASE;
            }
            return (s2 << 16) | s1;
        }
    }
}
