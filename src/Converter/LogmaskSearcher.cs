/*
 * Holds a byte table of allowed message IDs. The upper bits of an ID pick one of 16 rows and the
 * low 12 bits pick a column: 0x1FF1 maps to row 1, column 0xFF1. Both setters discard earlier
 * selections and rebuild the table. The string setter also stores the filter text, which
 * IsIncludeMessageId uses to decide whether filtering is active at all.
 */
using DorveTia.Core.Services.LoggingService;
using DorveTia.IO.Packet;
using System;
using System.Collections.Generic;

namespace DorveTia.IO.Converter
{
    public class LogmaskSearcher
    {
        /// <summary>
        /// Rows stay null until a SetFilterLogmask overload allocates them.
        /// </summary>
        private readonly byte[][] MST = new byte[16][];
        private string filterLogcodes;

        private const int MsgXOffset = 12;
        private const int MsgYMask = 0xfff;
        private const int BitMask = 0x01;

        private const int LogcodeTypecount = 16;
        private const int LogcodeTypenumber = 0x1000; //4096;

        public void SetIncludeLogMask(uint messageId)
        {
            // Needs allocated rows. An ID of 0x10000 or more gives a row index above 15 and throws
            // IndexOutOfRangeException.
            this.MST[messageId >> MsgXOffset][messageId & MsgYMask] |= BitMask;
        }

        /// <summary>
        /// Enter Log Cade In Hexadecimal.
        /// </summary>
        /// <param name="logcodes"></param>
        public void SetFilterLogmask(IEnumerable<uint> logcodes)
        {
            // This overload never sets filterLogcodes, so IsIncludeMessageId still passes
            // everything unless the string overload has stored a filter.
            if (logcodes == null)
            {
                return;
            }

            // Init
            for (int i = 0; i < this.MST.Length; i++)
            {
                this.MST[i] = new byte[LogcodeTypenumber];
                for (int j = 0; j < this.MST[i].Length; j++)
                {
                    this.MST[i][j] = 0;
                }
            }

            foreach (uint log in logcodes)
            {
                this.SetIncludeLogMask(log);
            }
        }
        
        /// <summary>
        /// Enter Log Code In Hexadecimal.
        /// </summary>
        /// <param name="logcodes"></param>
        public void SetFilterLogmask(string logcodes)
        {
            // Stored before the empty check, so a null or empty string switches filtering off
            // while the old table stays in place.
            this.filterLogcodes = logcodes;

            if (string.IsNullOrEmpty(this.filterLogcodes))
            {
                return;
            }

            //init
            for (int i = 0; i < this.MST.Length; i++)
            {
                this.MST[i] = new byte[LogcodeTypenumber];
                for (int j = 0; j < this.MST[i].Length; j++)
                {
                    this.MST[i][j] = 0;
                }
            }

            // Entries are split on commas and cut to their first four characters, so "1FF1ab"
            // becomes "1FF1" and is parsed as hex. Entries that fail to parse are logged and
            // skipped.
            string[] strs = this.filterLogcodes.Split(',');
            for (int i = 0; i < strs.Length; i++)
            {
                try
                {
                    string orgStr = strs[i];
                    if (orgStr.Length > 4)
                    {
                        orgStr = orgStr.Substring(0, 4);
                    }

                    uint messageId = Convert.ToUInt32("0x" + orgStr, 16);
                    SetIncludeLogMask(messageId);
                }
                catch (Exception exp)
                {
                    LoggingService.Error("hex string convert to int fail.", exp);
                }
            }

            // IDs 0x1FF1, 0x1FEE and 0x1014 are always included whenever a string filter is set.
            MST[1][0xFF1] |= BitMask;
            MST[1][0xFEE] |= BitMask;
            MST[1][0x014] |= BitMask;
        }

        public bool IsIncludeMessageId(int messageId)
        {
            if (string.IsNullOrEmpty(this.filterLogcodes))
            {
                return true;
            }
            var xPos = (messageId >> MsgXOffset);
            var yPos = (messageId & MsgYMask);
            // Negative IDs give a negative row and are rejected here, before the table is indexed.
            if (xPos < 0 || xPos >= LogcodeTypecount)
                return false;
            if (yPos < 0 || yPos >= LogcodeTypenumber)
                return false;

            return (this.MST[xPos][yPos] & BitMask) == BitMask;
        }

        /// <summary>
        /// Unlike IsIncludeMessageId, this ignores the filter text and reads the table directly, so
        /// the rows must already be allocated.
        /// </summary>
        public bool IsIncludeMessageIdInt(int messageId)
        {
            var xPos = (int)(messageId >> MsgXOffset);
            var yPos = (int)(messageId & MsgYMask);

            if (xPos < 0 || xPos >= LogcodeTypecount)
                return false;
            if (yPos < 0 || yPos >= LogcodeTypenumber)
                return false;

            return (MST[xPos][yPos] & BitMask) == BitMask;
        }
    }
}
