// Stand-in for DorveTia.Decoder, the maker's message-decoding engine: another program that is not
// part of this library and is not rebuilt here. It holds only the members this library calls and
// has no decode tables: GetSubIdNum answers 0, LoadMessageLogItem answers "not found", and the OTA
// re-encoding table is empty until a caller adds entries.
using System.Collections.Generic;

namespace DorveTia.Decoder
{
    public static class PacketDecoder
    {
        public static void LoadDecodeConfig()
        {
        }

        /// <summary>No decode tables: nothing is decoded, the result is the "not found" error code.</summary>
        public static uint GetSubID(ref uint compositeCode, ref uint a, ref uint b, ref uint c,
            uint mode, uint messageId, byte[] data, int byteOffset, uint bitLength)
        {
            return 1;
        }

        /// <summary>No decode tables: every log item is "not found" (non-zero).</summary>
        public static uint LoadMessageLogItem(ref uint logInfo, uint logItemMeta2, object config)
        {
            return 1;
        }

        public static void ResetLogItemByIndex(int index, uint logInfo, byte[] buffer, uint byteOffset, uint bitLength, uint logItemMeta2)
        {
        }
    }

    public static class PacketInfo
    {
        private static readonly Dictionary<uint, IDictionary<long, OTAEncodeMsg>> otaMsgEncodeDict =
            new Dictionary<uint, IDictionary<long, OTAEncodeMsg>>();

        /// <summary>No decode tables: no message has sub-id fields.</summary>
        public static int GetSubIdNum(ushort messageId)
        {
            return 0;
        }

        /// <summary>OTA re-encoding table: Hisi message id -> (sub id -> encoding).</summary>
        public static Dictionary<uint, IDictionary<long, OTAEncodeMsg>> OTAMsgEncodeDict
        {
            get { return otaMsgEncodeDict; }
        }
    }

    public class OTAEncodeMsg
    {
        public int LogCode;
        public int QuacHdrLen;
        public int HisiBytePos;
        public int MsgClsID;
        public OTAEncodeField Channel;
        public OTAEncodeField Direct;
        public OTAEncodeField MsgId;
        public OTAEncodeField MsgLen;
        public IEnumerable<OTAEncodeField> EncFields = new List<OTAEncodeField>();
    }

    public class OTAEncodeField
    {
        public int BitLen;
        public int BitPos;
        public long Value;
    }

    public static class MessageId
    {
        public const uint eMessageId_SubInfoLog_New = 0x1FFB;
    }
}
