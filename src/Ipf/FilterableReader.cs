/*
 * Wraps an IReader and, while a SenseContextFilterCondition is set, shows only the packets that
 * condition accepted. Read, PeekPacketHeader and ReadSib turn a filtered position into the inner
 * reader's position through MapFiteredIndex, and Count and TotalPackets report the filtered total.
 * CreateSortMap gathers the time-carrying packets into a timestamp-sorted list, which
 * GotoTimestamp and GotoTimestamp_half search to turn a timestamp into a packet position.
 * SetFilter and SetFilterOff rebuild that list; UpdateFilter and GlobalSearchFilterOff do not.
 * Most other members pass straight through to the inner reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;
using DorveTia.Core.Services.LoggingService;
using DorveTia.Decoder;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf
{
    public class FilterableReader : IReader
    {
        public void Dispose()
        {
            _innerReader?.Dispose();
        }

        private IReader _innerReader;
        /// <summary>
        /// Null when no advanced filter is active, in which case indices reach the inner reader
        /// unchanged.
        /// </summary>
        private SenseContextFilterCondition _condition;

        public SenseContextFilterCondition FilterCondition => _condition;

        /// <summary>
        /// Filled only by CreateSortMap; while it is empty, both GotoTimestamp methods return -1.
        /// </summary>
        private List<ValidPacketItem> _packetSortItems=new List<ValidPacketItem>();

        private System.Collections.Generic.Dictionary<int, string> _keywordDisplayDic = new Dictionary<int, string>();
        /// <summary>
        /// A non-null condition is run at once over all packets the inner reader holds. It is not
        /// Reset first, so a condition that has already filtered some packets resumes where it
        /// stopped. The sort map is not built here.
        /// </summary>
        public FilterableReader(IReader reader, SenseContextFilterCondition condition)
        {
            _innerReader = reader;

            if(condition != null)
            {
                _condition = condition;
                _condition.UpdateFilterInfo(_innerReader.Count());
            }
        }

        public event EventHandler<NewPacketReceivedEventArgs> NewPacketReceivedHandler;

        public bool Open(string fileName, bool useCache = false)
        {
            return _innerReader.Open(fileName, useCache);
        }

        /// <summary>
        /// A filtered position outside the accepted range maps to -1, and that -1 is what the inner
        /// reader receives.
        /// </summary>
        public int Read(int index, ref byte[] data, int beginIndex)
        {
            int idx = _condition?.MapFiteredIndex(index) ?? index;
            return _innerReader.Read(idx, ref data, beginIndex);
        }

        /// <summary>
        /// Searches outward from current within start..end for the nearest packet with a time-valid
        /// or time-standard message ID, trying current+step before current-step, so at equal
        /// distance the later packet wins. It normally returns that position; in the edge cases
        /// below it returns -1 and puts the position in adjustCurrent instead. Example: start 10,
        /// end 20, current 15, time packets at 13 and 17: step 2 checks 17 first and returns 17.
        /// </summary>
        private int FindNextSearchPosition(int start, int end, int current, PacketHeader header,ref int adjustCurrent)
        {
            int step = 0; 
            int headCount = current - start;
            int LastCount = end - current;
            while (current + step <= end||current-step>=start)
            {
                if (current + step <= end)
                {
                    PeekPacketHeader(ref header, current + step);
                    if (PacketHeader.IsTimeValidMessageId(header.MessageId) || PacketHeader.IsTimeStandardMessageId(header.MessageId))
                    {
                        // End is the last packet and current sits on it: the hit is reported as
                        // end through adjustCurrent.
                        if (this.TotalPackets - 1 == end)
                        {
                            if (LastCount == 0)
                            {
                                adjustCurrent = end;
                                return -1;

                            }
                        }
                        else
                        {
                            // From the very first packet, only current equal to start diverts the
                            // hit into adjustCurrent.
                            if (start == 0)
                            {
                                if (headCount == 0)
                                {
                                    adjustCurrent = current + step;
                                    return -1;
                                }
                            }
                            else
                            {
                                // Elsewhere the hit is diverted only when current is at most one
                                // past start and exactly one before end.
                                if((headCount==1||headCount==0)&&(LastCount==1))
                                {
                                    adjustCurrent = current + step;
                                    return -1;
                                }  
                            }
                        }
                        return current + step;
                    }
                }
                if (current - step >= start)
                {
                    PeekPacketHeader(ref header, current - step);
                    if (PacketHeader.IsTimeValidMessageId(header.MessageId) || PacketHeader.IsTimeStandardMessageId(header.MessageId))
                    {
                        // A backward hit is diverted only when current is one past start.
                        if (headCount == 1)
                        {
                            adjustCurrent = current - step;
                            return -1;
                        }
                        return current - step;
                    }
                }
                step++;
            }
            // No time packet was found in range. When current is next to either bound, the scan
            // continues forward past end up to the last packet and stores the first time packet in
            // adjustCurrent; if there is none, adjustCurrent is left unchanged.
            if(headCount==1||LastCount==1)
            {
                int fixstep=1;
                while(current+fixstep<this.TotalPackets)
                {
                    PeekPacketHeader(ref header, current + fixstep);
                    if (PacketHeader.IsTimeValidMessageId(header.MessageId) || PacketHeader.IsTimeStandardMessageId(header.MessageId))
                    {
                        adjustCurrent = current + fixstep;
                        break;
                    }
                    fixstep++;
                }
            }
            return -1;
        }
        /// <summary>
        /// Positions come from this reader's own PeekPacketHeader, so under a filter they are
        /// filtered positions. Any exception is logged and swallowed, which can leave only the
        /// packets read before the failure, unsorted.
        /// </summary>
        public void CreateSortMap()
        {
            try
            {
                _packetSortItems.Clear();
                PacketHeader header = new PacketHeader();
                if (this.TotalPackets > 0)
                {
                    for (int i = 0; i < this.TotalPackets; i++)
                    {
                        this.PeekPacketHeader(ref header, i);
                        if (PacketHeader.IsTimeValidMessageId(header.MessageId) || PacketHeader.IsTimeStandardMessageId(header.MessageId))
                        {
                            var validItem = new ValidPacketItem();
                            validItem.packetIndex = i;
                            validItem.packetTimestamp = header.TimeStamp;
                            _packetSortItems.Add(validItem);
                        }
                    }
                } 
                // Orders by timestamp through ValidPacketItem.CompareTo; List.Sort is unstable, so
                // equal timestamps keep no set order.
                _packetSortItems.Sort();
            }
            catch(Exception e)
            {
                LoggingService.Error("CreateSortMap Err" + e, false);
            }
        }

        /// <summary>
        /// Returns the position whose timestamp is nearest timeStamp by sorting a probe into the
        /// list and comparing its two neighbours. Example: entries (100, position 3) and (200,
        /// position 1): target 160 gives offsets 60 and 40, so 1; target 150 ties at 50, and the
        /// right neighbour wins because 1 is below 3. Failures give -1.
        /// </summary>
        public int GotoTimestamp(long timeStamp)
        {
            if (!(_packetSortItems.Count > 0))
            {
                return -1;
            }
            var targetItem=new ValidPacketItem() { packetIndex=-1,packetTimestamp=timeStamp};
            try
            {
                _packetSortItems.Add(targetItem);
                _packetSortItems.Sort();
                // IndexOf and the Remove in finally find the probe by reference, as
                // ValidPacketItem does not override Equals, so afterwards the list holds its
                // earlier sorted contents again.
                int targetposition = _packetSortItems.IndexOf(targetItem);
                ValidPacketItem left, right;
                long offsetTs = long.MaxValue;
                int indexMinGap = -1;
                ValidPacketItem result = null;

                if (targetposition>0)
                {
                    left = _packetSortItems[targetposition - 1];
                    long offset= System.Math.Abs(left.packetTimestamp - targetItem.packetTimestamp);
                    if (offset < offsetTs)
                    {
                        offsetTs = offset;
                        result = left;
                        indexMinGap = left.packetIndex;
                    } 
                }
                // With no left neighbour, offsetTs is still long.MaxValue, so the right neighbour
                // is taken on any smaller gap.
                if (targetposition<_packetSortItems.Count-1)
                {
                    right = _packetSortItems[targetposition + 1];
                    long offset = System.Math.Abs(right.packetTimestamp - targetItem.packetTimestamp);
                    if (offset < offsetTs)
                    {
                        offsetTs = offset;
                        result = right;
                    }
                    else if(indexMinGap!=-1&&offset==offsetTs&&right.packetIndex<indexMinGap)
                    {
                        offsetTs = offset;
                        result = right;
                        indexMinGap= right.packetIndex;
                    }
                }
                return result==null?-1: result.packetIndex;
            }
            catch(Exception e)
            {
                LoggingService.Error("GotoTimestampFail:" + e, false);
                return -1;
            } 
            finally { _packetSortItems.Remove(targetItem); }
        }

        /// <summary>
        /// Binary search over the list CreateSortMap sorted. An exact match returns that entry's
        /// position; otherwise it returns the entry just below timeStamp. Example: timestamps 100,
        /// 200 and 300 with target 250 end with high on 200, which current also holds, so 200's
        /// position is returned.
        /// </summary>
        public int GotoTimestamp_half(long timeStamp)
        {
            if (_packetSortItems.Count == 0)
            {
                return -1;
            }
            int low = 0;
            int high = _packetSortItems.Count - 1;
            int current = 0;
            while (low <= high)
            {
                int mid = low + (high-low)/2;
                long midVal = _packetSortItems[mid].packetTimestamp;

                if (midVal > timeStamp)
                {
                    high = mid - 1;
                }
                else if (midVal < timeStamp)
                {
                    low = mid + 1;
                }
                else
                {
                    return _packetSortItems[mid].packetIndex;
                }

                // current keeps the smallest of low, mid and high, but not below 0, so it always
                // stays within the list bounds; a target before every timestamp gives the first.
                current = low < mid ? low : mid;
                current = current < high ? current : System.Math.Max(high, 0);
            }
            return _packetSortItems[current].packetIndex;

        }
        /// <summary>
        /// A simple filter goes to the inner reader and leaves any advanced condition in place, so
        /// Count still reports that condition's total. Otherwise the whole data set is filtered
        /// synchronously before returning, and the sort map is rebuilt over the result.
        /// </summary>
        public int SetFilter(IpfFilterCondition filterCondition)
        {
            if (filterCondition.UseSimpleFilter)
            {
                _innerReader.SetFilter(filterCondition);
            }
            else
            {
                // Unwrapping keeps a new wrapper from being built around an old one.
                if(filterCondition is SenseContextFilterCondition c)
                {
                    filterCondition = c.OriginalCondition;
                }

                // The wrapper peeks through this reader, and _condition is set before
                // UpdateFilterInfo runs. Those peeks therefore go through MapFiteredIndex, which
                // leaves indices unchanged on the filtering thread.
                _condition = new SenseContextFilterCondition(filterCondition, this);
                _condition.Reset();
                _condition.UpdateFilterInfo(_innerReader.Count());
                CreateSortMap();
            }

            int result = Count();

            return result;
        }

        /// <summary>
        /// Clears the advanced condition and the inner reader's filter, then rebuilds the sort map
        /// over all packets.
        /// </summary>
        public void SetFilterOff()
        {
            if (_condition != null)
            {
                _condition.Reset();
                _condition = null;
                _innerReader.SetFilterOff();
            }
            else
            {
                _innerReader.SetFilterOff();
            }
            CreateSortMap();
        }

        /// <summary>
        /// Does the same as SetFilterOff but skips the rebuild, so the sort map keeps positions
        /// from the old filtered view.
        /// </summary>
        public void GlobalSearchFilterOff()
        {
            if (_condition != null)
            {
                _condition.Reset();
                _condition = null;
                _innerReader.SetFilterOff();
            }
            else
            {
                _innerReader.SetFilterOff();
            }
        }

        public int Count()
        {
            if (_condition == null)
                return _innerReader.Count();
            else
                return _condition.FilteredTotalPackets;
        }

        /// <summary>
        /// Under a condition, returns the inner position of the first accepted packet, or -1 if
        /// none passed.
        /// </summary>
        public int GetIndexOfFilterPacket()
        {
            if (_condition == null)
                return _innerReader.GetIndexOfFilterPacket();
            else
                return _condition.MapFiteredIndex(0);
        }

        public long BeginTimestamp(bool reload = false)
        {
            return _innerReader.BeginTimestamp(reload);
        }

        public long EndTimestamp()
        {
            return _innerReader.EndTimestamp();
        }

        public bool PeekPacketHeader(ref PacketHeader header, int index)
        {
            int idx = _condition?.MapFiteredIndex(index) ?? index;
            return _innerReader.PeekPacketHeader(ref header, idx);
        }

        public DateTime GetRecordTime()
        {
            return _innerReader.GetRecordTime();
        }

        public void Close()
        {
            _innerReader.Close();
        }

        public byte[] GetId()
        {
            return _innerReader.GetId();
        }

        public DateTime BeginTime { get => _innerReader.BeginTime; }
        public DateTime EndTime { get => _innerReader.EndTime; }
        public string FileName { get => _innerReader.FileName; }
        public byte[] GetImsi()
        {
            return _innerReader.GetImsi();
        }


        /// <summary>
        /// Under a condition, returns per-message-ID counts of only the accepted packets.
        /// </summary>
        public Dictionary<ushort, int> LogCodes
        {
            get
            {
                if(IsFiltered && _condition != null)
                {
                    return _condition.FilterLogCodes;
                }
                else
                {
                    return _innerReader.LogCodes;
                }
            }
        }

        public bool Opened { get => _innerReader.Opened; }
        public bool Closed { get => _innerReader.Closed; }
        public bool IsFiltered
        {
            get
            {
                if (_condition != null)
                {
                    return true;
                }
                return _innerReader.IsFiltered;
            }
        }

        public int TotalPackets => Count();

        public long GetTimeOffset()
        {
            return _innerReader.GetTimeOffset();
        }

        public byte GetSourceFileTypes()
        {
            return _innerReader.GetSourceFileTypes();
        }

        public string GetFilterIpxName(string fileName)
        {
            return _innerReader.GetFilterIpxName(fileName);
        }

        public long GetComputerTime()
        {
            return _innerReader.GetComputerTime();
        }
        public long GetGpsDistance()
        {
            return _innerReader.GetGpsDistance();
        }

        public string SourceFile { get => _innerReader.SourceFile; }

        public long GetSourceFileSize()
        {
            return _innerReader.GetSourceFileSize();
        }

        public long OriginalEndTimestamp()
        {
            return _innerReader.OriginalEndTimestamp();
        }

        public long OriginalBeginTimestamp()
        {
            return _innerReader.OriginalBeginTimestamp();
        }

        public long FirstBlockEndTime()
        {
            return _innerReader.FirstBlockEndTime();
        }

        public uint GetLastPacketOffset()
        {
            return _innerReader.GetLastPacketOffset();
        }

        public bool IsSourceFileExist()
        {
            return _innerReader.IsSourceFileExist();
        }

        public int BeginLongitude
        {
            get
            {
                return _innerReader.BeginLongitude;
            }
        }

        public int BeginLatitude
        {
            get
            {
                return _innerReader.BeginLatitude;
            }
        }

        public int EndLongitude
        {
            get
            {
                return _innerReader.EndLongitude;
            }
        }

        public int EndLatitude
        {
            get
            {
                return _innerReader.EndLatitude;
            }
        }

        public Dictionary<int, string> KeywordDisplayDic => _keywordDisplayDic;

        public byte GetVersion()
        {
            return _innerReader.GetVersion();
        }

        public void ProcessFilterComplete()
        {
            
        }

        public bool IsOtaSibMessage(byte[] p1, int p2, short p3)
        {
            return _innerReader.IsOtaSibMessage(p1, p2, p3);
        }

        public int ReadSib(int packetIndex, byte[] p, ref List<SibMessage> sibMessages, out ushort otaMessageId)
        {
            int idx = _condition?.MapFiteredIndex(packetIndex) ?? packetIndex;
            return _innerReader.ReadSib(idx, p, ref sibMessages, out otaMessageId);
        }

        /// <summary>
        /// Continues from where the condition last stopped up to the inner reader's current count,
        /// so only newly added packets are examined; the sort map is not refreshed.
        /// </summary>
        public void UpdateFilter()
        {
            if (_condition != null)
                _condition.UpdateFilterInfo(_innerReader.Count());
        }

        public void ResetKeyWordDisplayDic()
        {
            this._keywordDisplayDic.Clear();
        }
    }
}
