/*
 * Keeps two static pools of reusable byte arrays, each guarded by its own lock. Variable-size
 * buffers sit in a dictionary keyed by array reference, whose value is true while the buffer is
 * lent out. Fixed 0x10000-byte blocks sit in two parallel lists, where the flag at index i marks
 * whether the block at index i is lent out. A caller gets a buffer from a Get method and must
 * return the same array reference to the matching Free method before the pool can hand it out
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorveTia.IO.Ipf
{
    public static class BlockCacheManager
    {
        private const int blockBufferSize = 0x10000;
        /// <summary>
        /// Parallel to fixedSizeFlages; both lists are only appended together in GetFixedBlockCache
        /// and never shrink, so an index always refers to the same block in both.
        /// </summary>
        private static List<byte[]> fixedSizeCaches;
        private static List<bool> fixedSizeFlages;
        /// <summary>
        /// byte[] keys use reference equality, so two arrays with equal contents are separate
        /// entries; the value is true while the buffer is in use.
        /// </summary>
        private static Dictionary<byte[], bool> ipfZipBuffers;

        static BlockCacheManager()
        {
            fixedSizeCaches = new List<byte[]>();
            fixedSizeFlages = new List<bool>();
            ipfZipBuffers = new Dictionary<byte[], bool>();
        }

        /// <summary>
        /// Returns the first free buffer strictly longer than size and marks it used; a free buffer
        /// of exactly size bytes is not reused. Otherwise the last free but too-small buffer is
        /// dropped, a collection is forced, and a new array of exactly size bytes is registered as
        /// in use. For example, with one free 100-byte buffer and size 100, that buffer is removed
        /// and a fresh 100-byte array is returned. If allocation throws (for example on a negative
        /// size), the result is null, so callers must check it.
        /// </summary>
        public static byte[] GetIpfBufferBytes(int size)
        {
            lock (ipfZipBuffers)
            {
                byte[] bufferNeedFree = null;
                foreach (var item in ipfZipBuffers)
                {
                    if (!item.Value)
                    {
                        if (item.Key.Length > size)
                        {
                            // The return right after this write means the enumeration never
                            // advances over the changed dictionary.
                            ipfZipBuffers[item.Key] = true;
                            return item.Key;
                        }
                        // Only the last free buffer that is too small is remembered, so at most
                        // one buffer is dropped per call.
                        bufferNeedFree = item.Key;
                    }
                }

                if (bufferNeedFree != null)
                {
                    ipfZipBuffers.Remove(bufferNeedFree);
                    bufferNeedFree = null;
                    // The forced collection runs while the lock is held, so other callers of this
                    // pool wait for it.
                    GC.Collect();
                }

                try
                {
                    bufferNeedFree = new byte[size];
                    ipfZipBuffers.Add(bufferNeedFree, true);
                }
                catch (Exception)
                {
                    bufferNeedFree = null;
                }

                return bufferNeedFree;
            }
        }

        /// <summary>
        /// With null data, clear removes every free buffer and no clear does nothing. Otherwise a
        /// known buffer is marked free and then removed if clear is set or another free buffer
        /// already exists, so normally one idle buffer is kept; unknown arrays are ignored. For
        /// example, with two pooled buffers where one is already free, freeing the second gives
        /// freeCnt 2 and that second buffer is removed.
        /// </summary>
        public static void FreeIpfBufferBytes(byte[] data, bool clear)
        {
            if (data == null)
            {
                if (clear)
                {
                    lock (ipfZipBuffers)
                    {
                        if (ipfZipBuffers.Count > 0)
                        {
                            // The keys are snapshotted first so that entries can be removed while
                            // iterating.
                            List<byte[]> items = new List<byte[]>(ipfZipBuffers.Keys);
                            foreach (byte[] ipfBf in items)
                            {
                                if (!ipfZipBuffers[ipfBf])
                                    ipfZipBuffers.Remove(ipfBf);
                            }
                        }
                    }
                }
                return;
            }
            lock (ipfZipBuffers)
            {
                if (ipfZipBuffers.ContainsKey(data))
                {
                    ipfZipBuffers[data] = false;
                    int freeCnt =
                        ipfZipBuffers.Count(zipBf => !zipBf.Value);
                    if (freeCnt > 1 | clear)
                        ipfZipBuffers.Remove(data);
                }
            }
        }

        /// <summary>
        /// Counts the in-use flags under the fixed-block lock and formats the total and used block
        /// counts into the message text.
        /// </summary>
        public static string GetDebugInfo()
        {
            lock (fixedSizeFlages)
            {
                int usedCnt = 0;
                for (int i = 0; i < fixedSizeFlages.Count; i++)
                {
                    if (fixedSizeFlages[i])
                        usedCnt++;
                }
                string info =
                    "Totoal Block Buffer {0}*1M,Used:{1}*1M";
                return string.Format(info,
                                     fixedSizeFlages.Count, usedCnt);
            }
        }

        /// <summary>
        /// A linear scan reuses the first free slot; only when every block is lent out is a new
        /// block appended.
        /// </summary>
        public static byte[] GetFixedBlockCache()
        {
            lock (fixedSizeFlages)
            {
                for (int i = 0; i < fixedSizeFlages.Count; i++)
                {
                    if (!fixedSizeFlages[i])
                    {
                        fixedSizeFlages[i] = true;
                        return fixedSizeCaches[i];
                    }
                }

                byte[] block = new byte[blockBufferSize];
                fixedSizeCaches.Add(block);
                fixedSizeFlages.Add(true);
                return block;
            }
        }

        /// <summary>
        /// Matches by reference and scans all entries; an array not from this pool changes nothing.
        /// </summary>
        public static void FreeFixedBlockCache(byte[] blockCache)
        {
            lock (fixedSizeFlages)
            {
                for (int i = 0; i < fixedSizeCaches.Count; i++)
                {
                    if (fixedSizeCaches[i] == blockCache)
                        fixedSizeFlages[i] = false;
                }
            }
        }
    }
}
