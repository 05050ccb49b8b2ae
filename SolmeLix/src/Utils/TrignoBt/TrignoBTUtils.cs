/*
 * Static helpers that pack ints into little-endian byte arrays and read big- or little-endian
 * integers from a buffer at a given offset.
 */
namespace SolmeLix.Utils.TrignoBt
{
    class TrignoBTUtils
    {
        /// <summary>
        /// The unsigned shift &gt;&gt;&gt; splits negative values without sign fill. Example:
        /// 0x12345678 becomes 78 56 34 12, while the 2- and 1-byte forms keep only the lowest
        /// bytes.
        /// </summary>
        public static void INT2LE4Byte(int data, out byte[] b)
        {
            b = new byte[4];
            b[0] = (byte)(data);
            b[1] = (byte)((data >>> 8) & 0xFF);
            b[2] = (byte)((data >>> 16) & 0xFF);
            b[3] = (byte)((data >>> 24) & 0xFF);
        }

        public static void INT2LE2Byte(int data, out byte[] b)
        {
            b = new byte[2];
            b[0] = (byte)data;
            b[1] = (byte)((data >>> 8) & 0xFF);
        }

        public static void INT2LE1Byte(int data, out byte[] b)
        {
            b = new byte[1];
            b[0] = (byte)data;
        }
    
        /// <summary>
        /// Clearing the lowest set bit leaves zero only for a single set bit. Example: 8 &amp; 7 =
        /// 0 gives true, and 6 &amp; 5 = 4 gives false. Zero also yields 0 &amp; -1 = 0, so it
        /// returns true.
        /// </summary>
        public static bool IsPowerOfTwo(int x)
        {
            return (x & (x - 1)) == 0;
        }

        /// <summary>
        /// Reads four bytes starting at startIndex, most significant first. Example: 01 02 03 04
        /// gives 0x01020304, and a first byte of 0x80 or more gives a negative int.
        /// </summary>
        public static int GetBigEndianIntegerFromByteArray(byte[] data, int startIndex)
        {
            // get big endian formatted integer
            return  ((data[startIndex+0] << 24) | (data[startIndex+1] << 16) | (data[startIndex+2] << 8) | (data[startIndex+3]));
        }

        public static int GetLittleEndianIntegerFrom4ByteArray(byte[] data, int startIndex)
        {
            // get little endian formatted integer
            return ((data[startIndex + 3] << 24) | (data[startIndex + 2] << 16) | (data[startIndex + 1] << 8) | (data[startIndex + 0]));
        }

        public static int GetLittleEndianIntegerFrom2ByteArray(byte[] data, int startIndex)
        {
            // get little endian formatted integer
            return ((data[startIndex + 1] << 8) | (data[startIndex + 0]));
        }

        /// <summary>
        /// Computed the same way as the 2-byte little-endian reader. Example: 0x34, 0x12 gives
        /// 0x1234, and the result always falls within 0..65535.
        /// </summary>
        public static int GetVoltageFromByteArray(byte[] data, int startIndex)
        {
            // get the 16bit voltage data
            return ((data[startIndex + 1] << 8) | (data[startIndex + 0]));
        }
    }
}
