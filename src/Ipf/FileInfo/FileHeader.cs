/*
 * Holds the file header record: a fixed part with message-id counts, segment index offsets, a file
 * id, an IMSI and signature bytes, mirrored into a Dictionary and an int array for easier use.
 * FromBytes converts raw bytes into FixedPart and then decodes both tables. The Fill methods go
 * the other way, so they must run before FixedPart is serialized for changes to reach the bytes.
 * Message-id records are 6 bytes (2-byte id, 4-byte count) and segment offsets are 4 bytes, all
 * little-endian.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using DorveTia.IO.Marshal;

namespace DorveTia.IO.Ipf.FileInfo
{
    /// <summary>
    /// .ipf 文件的头部
    /// </summary>
    internal sealed class FileHeader
    {
        public FileHeaderFixedPart FixedPart;
        /// <summary>
        /// Maps each message id to its packet count. Because it is a Dictionary, FillMessageId
        /// writes entries in enumeration order, not sorted by id.
        /// </summary>
        public Dictionary<ushort, int> MessageIds;
        /// <summary>
        /// One slot per segment (256); when read back, a zero entry marks the end of the used
        /// slots.
        /// </summary>
        public int[] SegmentIndexOffsets;
        public FileHeader()
        {
            MessageIds = new Dictionary<ushort, int>();
            SegmentIndexOffsets = new int[Constants.SegmentCount];
        }

        public static readonly byte VERSION_1 = 1;
        public static readonly byte VERSION_2 = 2;
        public static readonly byte VERSION_3 = 3;
        public static readonly byte VERSION_4 = 4; 
        public static readonly byte VERSION_5 = 5;

        public static FileHeader NewFileHeader()
        {
            FileHeader header = new FileHeader();
            header.FixedPart.PacketMessageId = (ushort)Constants.MessageId_FileHeader;
            header.FixedPart.PacketLength = 0;
            header.FixedPart.Version = VERSION_3;
            header.FixedPart.BeginLatitude = Int32.MinValue;
            header.FixedPart.BeginLongitude = Int32.MinValue;
            header.FixedPart.EndLatitude = Int32.MinValue;
            header.FixedPart.EndLongitude = Int32.MinValue;
            header.FixedPart.Status = 0;

            // Guid.ToByteArray yields 16 bytes, copied into the start of FileId; GetFileId later
            // reads FileIdSize (20) bytes back from the same field.
            byte[] guidBytes = Guid.NewGuid().ToByteArray();

            unsafe
            {
                fixed (byte* fileId = header.FixedPart.FileId)
                {
                    System.Runtime.InteropServices.Marshal.Copy(guidBytes, 0, (IntPtr)fileId, guidBytes.Length);
                }
            }
            return header;
        }

        public static FileHeader FromBytes(byte[] data, int offset, int length)
        {
            FileHeader header = new FileHeader();
            header.FixedPart = (FileHeaderFixedPart)
                DorveTia.IO.Marshal.StructConverter.BytesToStruct(data, offset, typeof(FileHeaderFixedPart));
            // Both decoders read from the freshly converted FixedPart buffers, so they must follow
            // the conversion.
            header.MessageIdsFromBytes();
            header.SegmentIndexOffsetsFromBytes();
            return header;
        }

        public unsafe void FillMessageId()
        {
            int offset = 0;
            int msgId = 0;
            int index = 0;
            // Each entry becomes 6 bytes: id 0x1234 with count 10 is written as 34 12 0A 00 00 00.
            // At most MessageIdCount entries are written, and slots past the last entry are left
            // untouched.
            foreach (var item in MessageIds)
            {
                msgId = item.Key;
                fixed (byte* messageIds = this.FixedPart.MessageIds)
                {
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                    msgId >>= 8;
                    messageIds[offset++] = (byte)(msgId & 0xFF);

                    msgId = item.Value;
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                    msgId >>= 8;
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                    msgId >>= 8;
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                    msgId >>= 8;
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                }

                index++;
                if (index >= Constants.MessageIdCount)
                    break;
            }
        }

        public unsafe void MessageIdsFromBytes()
        {
            MessageIds.Clear();
            int msgId, count;
            int offset = 0;
            int i = 0;
            // Reads up to MessageIdCount 6-byte records. The first record with id 0 ends the
            // table, and a repeated id keeps its first count.
            while (i < Constants.MessageIdCount)
            {
                fixed (byte* messageIds = this.FixedPart.MessageIds)
                {
                    msgId = messageIds[offset++] + (messageIds[offset++] << 8);
                    count = (messageIds[offset++] + (messageIds[offset++] << 8) +
                        (messageIds[offset++] << 16) + (messageIds[offset++] << 24));
                }
                if (msgId == 0)
                    break;

                if (!MessageIds.ContainsKey((ushort)msgId))
                    MessageIds.Add((ushort)msgId, count);
                i++;
            }
        }

        public unsafe void FillSegmentIndexOffsets()
        {
            int offset = 0;
            int tmp = 0;
            // Writes all 256 slots, zeros included, as 4-byte little-endian values: 1024 bytes in
            // total.
            foreach (var item in SegmentIndexOffsets)
            {
                fixed (byte *segOffsets = this.FixedPart.SegmentOffsets)
                {
                    tmp = item;
                    segOffsets[offset++] = (byte)(tmp & 0xFF);
                    tmp >>= 8;
                    segOffsets[offset++] = (byte)(tmp & 0xFF);
                    tmp >>= 8;
                    segOffsets[offset++] = (byte)(tmp & 0xFF);
                    tmp >>= 8;
                    segOffsets[offset++] = (byte)(tmp & 0xFF);
                }
            }

        }
        public unsafe void SegmentIndexOffsetsFromBytes()
        {
            int offset = 0;
            int tmp = 0;
            int i = 0;
            // Stops at the first zero offset. Array slots after it are not cleared, so they keep
            // whatever they held, which is zero on a fresh header.
            while (i < Constants.SegmentCount)
            {
                fixed (byte* segOffsets = this.FixedPart.SegmentOffsets)
                {
                    tmp = (segOffsets[offset++] + (segOffsets[offset++] << 8) +
                        (segOffsets[offset++] << 16) + (segOffsets[offset++] << 24));
                }
                if (tmp == 0)
                    break;
                SegmentIndexOffsets[i] = tmp;
                i++;
            }
        }

        internal unsafe void SetSignData(byte[] hashBytes)
        {
            // Null or empty input leaves SignData unchanged. Otherwise the whole hashBytes array
            // is copied into SignData starting at its first byte.
            if (hashBytes == null || hashBytes.Length == 0)
                return;
            fixed (byte* signData = this.FixedPart.SignData)
            {
                System.Runtime.InteropServices.Marshal.Copy(hashBytes, 0, (IntPtr)signData, hashBytes.Length);
            }
        }

        public unsafe byte[] GetFileId()
        {
            // Returns a new array copied out of FixedPart, so changing it does not alter the
            // header.
            byte[] fileId = new byte[Constants.FileIdSize];
            fixed (byte* p = this.FixedPart.FileId)
            {
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)p, fileId, 0, fileId.Length);
            }
            return fileId;
        }

        public unsafe byte[] GetImsi()
        {
            byte[] imsi = new byte[Constants.ImsiSize];
            fixed (byte* p = this.FixedPart.Imsi)
            {
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)p, imsi, 0, imsi.Length);
            }
            return imsi;
        }

        public unsafe bool CompareSign(byte[] hashBytes)
        {
            // Hashes shorter than 16 bytes never match. Otherwise each byte of hashBytes is
            // compared with SignData from the start, and SignData bytes beyond hashBytes.Length
            // are not checked.
            if (hashBytes == null || hashBytes.Length < 16)
                return false;
            fixed (byte* signData = this.FixedPart.SignData)
            {
                for (int i = 0; i < hashBytes.Length; ++i)
                    if (signData[i] != hashBytes[i])
                        return false;
            }
            return true;
        }

        public void Dispose()
        {
            // The null check makes a second call do nothing. After the call, methods that use
            // MessageIds or SegmentIndexOffsets throw NullReferenceException.
            if (MessageIds != null)
            {
                MessageIds = null;
                SegmentIndexOffsets = null;
            }
        }
    }
}
