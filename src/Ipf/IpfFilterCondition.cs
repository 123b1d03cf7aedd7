/*
 * Holds the message IDs a reader should keep, a simple-filter flag and an optional per-packet
 * callback. IDs enter through AddMessageId, and FilterHelper tests each block's message IDs
 * against this list.
 */
using System;
using System.Collections.Generic;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// IPFファイルを読み込む際のフィルタリング条件
    /// </summary>
    public class IpfFilterCondition : IEquatable<IpfFilterCondition>
    {
        /// <summary>
        /// 処理するメッセージID
        /// </summary>
        public List<ushort> MessageIds { get; private set; }
        /// <summary>
        /// 単純なフィルタを使うかどうか
        /// </summary>
        public bool UseSimpleFilter
        {
            // Defaults to true through the property initializer.
            get;
            set;
        } = true;

        /// <summary>
        /// IpfFilterCondition
        /// </summary>
        public IpfFilterCondition()
        {
            MessageIds = new List<ushort>();
        }

        /// <summary>
        /// メッセージID追加
        /// </summary>
        /// <param name="id"></param>
        public void AddMessageId(ushort id)
        {
            // Only this method prevents duplicates, because MessageIds is itself a public list;
            // each Contains call is a linear scan.
            if (!MessageIds.Contains(id))
            {
                MessageIds.Add(id);
            }
        }

        /// <summary>
        /// ログコードを指定していますか
        /// </summary>
        public bool HasLogcode()
        {
            return MessageIds.Count > 0;
        }

        /// <summary>
        /// ログコードが含まれているメッセージか
        /// </summary>
        /// <param name="messageid"></param>
        /// <returns></returns>
        public bool IsContainLogcode(ushort messageid)
        {
            return MessageIds.Contains(messageid);
        }

        /// <summary>
        /// A reference-equal object matches at once; otherwise both objects must have exactly the
        /// same runtime type, so a derived instance never equals a base one.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null)
                return false;

            if (this == other)
                return true;

            if (GetType() != other.GetType())
                return false;

            return Equals(other as IpfFilterCondition);
        }

        /// <summary>
        /// Compares the ID lists in order, so IDs 1, 2 and 2, 1 are unequal. UseSimpleFilter and
        /// Callback are not compared, and obj must not be null.
        /// </summary>
        public bool Equals(IpfFilterCondition obj)
        {
            if (MessageIds.Count != obj.MessageIds.Count)
                return false;

            for (int i = 0; i < MessageIds.Count; i++)
            {
                if (MessageIds[i] != obj.MessageIds[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// パケット単位でのフィルタリングコールバック
        /// </summary>
        public PacketFilterCallBack Callback { get; set; }
    }
}
