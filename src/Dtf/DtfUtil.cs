/*
 * Holds file extension constants and XOR routines that combine data with the six-byte ucXorKey,
 * repeated cyclically. XorEncrypt and the copying XorDecrypt return a new array; the ref overload
 * rewrites the range in place and returns its byte count. XorDecryptInt16 applies two key bytes to
 * a short. Because XOR undoes itself, decrypting with the same key offset restores the input.
 */
namespace DorveTia.IO.Dtf
{
    /// <summary>
    /// 文件加密
    /// XorEncrypt
    /// </summary>
    public class DtfUtil
    {
        public const int XorKeyLength = 6;
        public const string DtfFileExtension = ".dtf";
        public const string DlfFileExtension = ".dlf";
        public const string IpxFileExtension = ".ipx";
        public const string SkzFileExtension = ".skz";
        public const string DtfCompressFileExtension = ".dtf.skz";
        public const string DtfIndexFileExtension = ".dtf.ipx";
        private static byte[] ucXorKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static byte[] XorEncrypt(byte[] src, int position, int length, int keyIndex = 0)
        {
            // A non-positive length or a range past the end of src returns null; the in-place
            // overload returns 0 instead.
            if (length <= 0 || position + length > src.Length)
            {
                return null;
            }

            byte[] bd = new byte[length];
            for (int i = position, j = 0; i < position + length; ++i, ++j)
            {
                // keyIndex shifts where the key starts: with 4, successive bytes use key entries
                // 4, 5, 0, 1 and so on.
                bd[j] = (byte)(src[i] ^ ucXorKey[(j + keyIndex) % XorKeyLength]);
            }
            return bd;
        }

        public static byte[] XorDecrypt(byte[] src, int position, int length)
        {
            if (length <= 0 || position + length > src.Length)
            {
                return null;
            }

            byte[] bd = new byte[length];
            for (int i = position, j = 0; i < position + length; ++i, ++j)
            {
                bd[j] = (byte)(src[i] ^ ucXorKey[j % XorKeyLength]);
            }
            return bd;
        }

        public static int XorDecrypt(ref byte[] src, int position, int length)
        {
            if (length <= 0 || position + length > src.Length)
            {
                return 0;
            }
            int j = 0;
            for (int i = position; i < position + length; ++i, ++j)
            {
                src[i] = (byte)(src[i] ^ ucXorKey[j % XorKeyLength]);
            }
            return j;
        }

        public static short XorDecryptInt16(short n, int keyIndex = 0)
        {
            // Key entry keyIndex forms the low byte and the next entry the high byte; keyIndex 5
            // wraps to entries 5 and 0.
            int m = (ucXorKey[keyIndex % XorKeyLength] | ucXorKey[(keyIndex + 1) % XorKeyLength] << 8);
            return (short)(n ^ m);
        }
    }
}
