/*
 * Describes one extracted SIB as a bit range in a shared buffer: Offset and Length are in bits,
 * and Type is the 5-bit SIB type. The constructor stores the array reference rather than a copy,
 * and leaves Timestamp unset.
 */
namespace DorveTia.IO.Ipf
{
    public class SibMessage
    {
        public byte[] buffer;
        public int Offset;
        public int Length;
        public int Type;
        public long Timestamp;

        public SibMessage(byte[] buf, int offset, int length, int type)
        {
            buffer = buf;
            Offset = offset;
            Length = length;
            Type = type;
        }
    }
}
