using System;

namespace ICSharpCode.SharpZipLib.Checksums
{
    /// <summary>
    /// Computes Adler32 checksum for a stream of data. An Adler32 
    /// checksum is not as reliable as a CRC32 checksum, but a lot faster to 
    /// compute.
    /// 
    /// The specification for Adler32 may be found in RFC 1950.
    /// ZLIB Compressed Data Format Specification version 3.3)
    /// 
    /// 
    /// From that document: 
    ///      
    ///      "ADLER32 (Adler-32 checksum)
    ///      This contains a checksum value of the uncompressed data
    ///      (excluding any dictionary data) computed according to Adler-32
    ///      algorithm. This algorithm is a 32-bit extension and improvement
    ///      of the Fletcher algorithm, used in the ITU-T X.224 / ISO 8073
    ///      standard.
    /// 
    ///      Adler-32 is composed of two sums accumulated per byte: s1 is
    ///      the sum of all bytes, s2 is the sum of all s1 values. Both sums
    ///      are done modulo 65521. s1 is initialized to 1, s2 to zero.  The
    ///      Adler-32 checksum is stored as s2*65536 + s1 in most-
    ///      significant-byte first (network) order."
    /// 
    ///  "8.2. The Adler-32 algorithm
    /// 
    ///   The Adler-32 algorithm is much faster than the CRC32 algorithm yet
    ///   still provides an extremely low probability of undetected errors.
    /// 
    ///   The modulo on unsigned long accumulators can be delayed for 5552
    ///   bytes, so the modulo operation time is negligible.  If the bytes
    ///   are a, b, c, the second sum is 3a + 2b + c + 3, and so is a good
    ///   deal less likely to miss lack of commutativity than CRC is."
    /// 
    ///   
    /// </summary>
    public sealed class Adler32 : IChecksum
    {
        /// <summary>
        /// largest prime smaller than 65536
        /// </summary>
        static private readonly uint BASE = 65521;

        #region Instance Fields

        /// <summary>
        /// The Adler32 checksum.
        /// </summary>
        private uint checksum;

        #endregion

        /// <summary>
        /// Returns the Adler32 checksum computed so far.
        /// </summary>
        public long Value
        {
            get
            {
                // Both halves are reduced below 65521, so the value is always non-negative and
                // fits in 32 bits.
                return checksum;
            }
        }

        /// <summary>
        /// Creates a new instance of the <code>Adler32</code> class.
        /// The checksum starts off with a value of 1.
        /// </summary>
        public Adler32()
        {
            Reset();
        }

        /// <summary>
        /// Resets the Adler32 checksum to the initial value.
        /// </summary>
        public void Reset()
        {
            // This means s1 = 1 and s2 = 0, so Value is 1 for empty input.
            checksum = 1; //Initialize to 1
        }

        /// <summary>
        /// Updates the checksum with the byte b.
        /// </summary>
        /// <param name="bval">
        /// the data value to add. The high byte of the int is ignored.
        /// </param>
        public void Update(int bval)
        {
            uint s1 = checksum & 0xFFFF;
            uint s2 = checksum >> 16;

            // Only the low byte of bval counts. Starting from the reset value (s1 = 1, s2 = 0),
            // the byte 97 gives s1 = 98 and s2 = 98.
            s1 = (s1 + ((uint)bval & 0xFF)) % BASE;
            s2 = (s1 + s2) % BASE;

            // Continuing the example, checksum = 98 * 65536 + 98 = 6422626. Both sums are below
            // BASE, so each fits in 16 bits.
            checksum = (s2 << 16) + s1;
        }

        /// <summary>
        /// Updates the checksum with the bytes taken from the array.
        /// </summary>
        /// <param name="buffer">
        /// buffer an array of bytes
        /// </param>			
        public void Update(byte[] buffer)
        {
            Update(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Update Adler32 data with the given data.
        /// </summary>
        /// <param name="buf">
        /// The buffer to update checksum with
        /// </param>
        /// <param name="off">
        /// The offset into the buffer to begin updating data from.
        /// </param>
        /// <param name="len">
        /// the number of bytes to add to the checksum.
        /// </param>
        public void Update(byte[] buf, int off, int len)
        {
            if ( buf == null ) {
                throw new ArgumentNullException("buf");
            }

            // The range off to off + len must lie inside buf. A len of 0 passes and leaves the
            // checksum unchanged.
            if ( off < 0 || len < 0 || off + len > buf.Length ) {
                throw new ArgumentOutOfRangeException();
            }

            uint s1 = checksum & 0xFFFF;
            uint s2 = checksum >> 16;

            // Bytes are summed in chunks of at most 3800, and the modulo runs once per chunk
            // instead of once per byte.
            while ( len > 0 ) {
                // We can defer the modulo operation:
                // s1 maximally grows from 65521 to 65521 + 255 * 3800
                // s2 maximally grows by 3800 * median(s1) = 2090079800 < 2^31
                int n = 3800;
                if ( n > len ) {
                    n = len;
                }
                len -= n;
                while ( --n >= 0 ) {
                    s1 = s1 + (uint)(buf[off++] & 0xFF);
                    s2 = s2 + s1;
                }
                // Both sums must be reduced after every chunk, because the next chunk's growth
                // bound assumes they start below BASE.
                s1 %= BASE;
                s2 %= BASE;
            }
            checksum = ((s2 << 16) | s1);
        }
    }
}
