/*
 * Writes a stream of packets into one file laid out as a 26024-byte file header at offset 0, then
 * repeating groups of a 17452-byte segment record slot, packet bytes, and a block record after
 * every 255 packets, with 256 blocks per segment and up to 256 segments. Open builds the header
 * and the first segment slot. Write appends each packet at the end of the stream and updates time,
 * GPS bounding-box and per-message-id counters. Close writes the pending block and segment
 * records, an optional MD5 over everything after the header, and the final header. Header and
 * segment records are rewritten in place by seeking back and then restoring the position, so
 * packet and block appends seek to the end first. In share-read mode a named mutex guards each
 * write, the header and segment are refreshed after every block, and static registries let other
 * code find the writer's stream and a shared summary object by name.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using DorveTia.IO.Packet;

using DorveTia.IO.Marshal;
using System.Runtime.InteropServices;
using DorveTia.IO.Ipf.FileInfo;
using System.Collections.Generic;

using DorveTia.Core.Services.LoggingService;

using System.Security.Cryptography;
using DorveTia.IO.Converter;


namespace DorveTia.IO.Ipf
{
	public class IpfWriter : IWriter, IDisposable
	{
		#region Members		
		private bool disposed = false;
		/// <summary>
		/// Serializes Write and Close within this process; in share-read mode the mutex from
		/// LockFile also covers other processes.
		/// </summary>
		private object lockObject = new object();
		private string fileName;
		private FileHeader fileHeader;
		private SegmentIndex currentSegment;
		private BlockIndex currentBlock;		

		private BinaryWriter _writer;
		private Stream fileStream;

		private GPSPacket lastGPSPacket;
		private PacketHeader currentPacketHeader;

		/// <summary>
		/// Only Open and Close read this, so it must be set before Open; it is ignored when
		/// share-read mode is requested.
		/// </summary>
		private bool isMemoryStreamMode = false;

		public bool IsOpened
		{
			get;
			private set;
		}

		public bool IsSupportShareRead { get; set; }


		/// <summary>
		/// Largest timestamp from packets with a valid file-time message id and below MaxTimestamp;
		/// block, segment and header times are taken from it.
		/// </summary>
		private long newestTimeStamp;

		/// <summary>
		/// Scratch buffer for serializing header, segment and block fixed parts; the largest slice
		/// written from it is the 26024-byte file header.
		/// </summary>
		private byte[] buffer;

		private long lastFlushTime;

		/// <summary>
		/// Count of outstanding GetFileStream callers; while it is above zero, Close leaves the
		/// stream open and the last CloseFileStream closes it.
		/// </summary>
		int referenceCount = 0;

		public long TotalDataBytes { get; private set; }

		bool IsInitialized;

		private byte[] tempBlockBuffer;

		/// <summary>
		/// Per-message-id counters kept as 16 arrays, one per top 4 bits of the id, each of 4096
		/// entries for the low 12 bits; a head holds the most recently added low value, Next chains
		/// to the rest, and -1 ends the chain. Block lists count the open block, segment lists sum
		/// closed blocks, and the dictionary counts the whole file.
		/// </summary>
		private LogcodeNumRecord[][] logcodeNumsBlock;
		private int[] logcodeNumHeadersBlock;
		private LogcodeNumRecord[][] logcodeNumsSegment;
		private int[] logcodeNumHeadersSegment;
		private Dictionary<ushort, int> logcodeNumsDictionary;

		private long computerTime;
		private long timeOffset;

		/// <summary>
		/// First non-zero and largest timestamps of any packet, used only as fallbacks when the
		/// final header has no begin or end time.
		/// </summary>
		private long allBeginTimestamp;
		private long allEndTimestamp;

		private const int MEMORY_STREAM_BYTES_SIZE = 65536;

		public const int DISK_IO_ERROR = -100;
		public const int LOCKFILE_TIMEOUT = -1;
		public const int WRITE_SUCCESS = 1;

		private long _lastWritePosition;

		/// <summary>
		/// Last GPS fix used for distance accumulation; 0,0 means no fix yet.
		/// </summary>
		private int lastGpsLatitude = 0;
		private int lastGpsLongitude = 0;
		private long lastGpsTimeStamp = 0L;
		private long Timestamp500ms = 500000L;
		#endregion


		public void SetMemoryStreamMode(bool isMemoryStream)
		{
			isMemoryStreamMode = isMemoryStream;
		}

		/// <summary>
		/// Open writers by file name; the first registration for a name wins and later ones are
		/// ignored.
		/// </summary>
		static Dictionary<string, IpfWriter> dictWriters = new Dictionary<string, IpfWriter>();

		static void AddWriter(string fileName, IpfWriter writer)
		{
			lock (dictWriters)
			{
				if (!dictWriters.ContainsKey(fileName))
				{
					dictWriters.Add(fileName, writer);
				}
			}
		}

		static void RemoveWriter(string fileName)
		{
			lock (dictWriters)
			{
				if (dictWriters.ContainsKey(fileName))
				{
					dictWriters.Remove(fileName);
				}
			}
		}

		public static bool IsWriting(string fileName)
		{
			lock (dictWriters)
			{
				if (dictWriters.ContainsKey(fileName))
				{
					return dictWriters[fileName].IsOpened;
				}
				return false;
			}
		}

		/// <summary>
		/// Hands out the live stream of a still-open writer and counts the reference; each caller
		/// must pair it with CloseFileStream.
		/// </summary>
		public static Stream GetFileStream(string fileName)
		{
			lock (dictWriters)
			{
				if (dictWriters.ContainsKey(fileName))
				{
					if (dictWriters[fileName].IsOpened)
					{
						return dictWriters[fileName].GetFileStream();
					}
				}
			}
			return null;
		}

		public static void CloseFileStream(string fileName)
		{
			lock (dictWriters)
			{
				if (dictWriters.ContainsKey(fileName))
				{					
					dictWriters[fileName].CloseFileStream();
				}
			}
		}

		public Stream GetFileStream()
		{
			referenceCount++;
			return fileStream;
		}

		/// <summary>
		/// Calls beyond the number of GetFileStream calls are ignored; only the last release after
		/// Close closes the stream and drops the registry entry.
		/// </summary>
		public void CloseFileStream()
		{
			if (referenceCount > 0)
			{
				referenceCount--;
				if (referenceCount == 0 && !IsOpened)
				{
					fileStream.Close();
					RemoveWriter(fileName);
				}
			}
		}

		/// <summary>
		/// Heads start at -1, meaning empty lists; the per-device record arrays are allocated
		/// lazily in UpdateLogcodeNum.
		/// </summary>
		public IpfWriter()
		{
			buffer            = new byte[37800];
			tempBlockBuffer   = new byte[765];

			logcodeNumHeadersBlock = new int[16];
			for (int i = 0; i < logcodeNumHeadersBlock.Length; i++)
			{
				logcodeNumHeadersBlock[i] = -1;
			}
			logcodeNumHeadersSegment = new int[16];
			for (int i = 0; i < logcodeNumHeadersSegment.Length; i++)
			{
				logcodeNumHeadersSegment[i] = -1;
			}

			logcodeNumsBlock = new LogcodeNumRecord[16][];
			logcodeNumsSegment = new LogcodeNumRecord[16][];
			logcodeNumsDictionary = new Dictionary<ushort, int>();
		}

		public void Open(string ipfFileName, bool shareMode = false)
		{
			// A second Open on an open writer is ignored, even with a different file name.
			if (IsOpened)
			{
				return;
			}

			IsSupportShareRead = shareMode;

			fileName = ipfFileName;
			// The extension is appended only when ".ipf" occurs nowhere in the name, so
			// "a.ipf.bak" is used as given.
			if (fileName.LastIndexOf(".ipf") == -1)
			{
				fileName += ".ipf";
			}

			// CreateNew makes Open throw if the file already exists; share-read mode lets other
			// handles read and write the file, while memory mode keeps everything in memory until
			// Close copies it to fileName.
			if (IsSupportShareRead)
			{
				fileStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			else
			{
				if (isMemoryStreamMode)
				{					
					fileStream = new MemoryStream(MEMORY_STREAM_BYTES_SIZE);
				}
				else
				{
					fileStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
				}
			}

			_writer = new BinaryWriter(fileStream);

			currentPacketHeader = new PacketHeader();
			lastGPSPacket = new GPSPacket();

			// fileName and IsSupportShareRead must already be set here, since LockFile derives the
			// mutex name from the file name.
			InitializeHeader();
			IsOpened = true;

			AddWriter(fileName, this);
		}
		private void InitializeHeader()
		{
			// On lock failure the stream is closed and Open throws, leaving IsOpened false.
			if (!LockFile())
			{
				fileStream.Close();
				throw new IpfFileException("Lock failed.");
			}

			try
			{
				fileHeader = FileHeader.NewFileHeader();
				// Slot 0 of the segment table points just past the header, where the first segment
				// record lives.
				fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment] = 26024;
				fileHeader.FixedPart.SizeOfSegment++;

				WriteFileHeader();

				// we left a space for the first segment
				currentSegment = new SegmentIndex();
				currentSegment.FixedPart.Count++;
				currentSegment.FixedPart.StartOffset = 26024;
				// Position is 0 on a new stream, so both writes return there; the stream is now
				// 26024 + 17452 = 43476 bytes long.
				WriteCurrentSegment();
				_writer.Flush();

				currentBlock = new BlockIndex();
				// The first block's packets start right after the first segment record, at 43476.
				currentBlock.FixedPart.PacketStartOffset = currentSegment.FixedPart.StartOffset
														 + 17452;

				logcodeNumHeadersBlock = new int[16];
				for (int i = 0; i < logcodeNumHeadersBlock.Length; i++)
				{
					logcodeNumHeadersBlock[i] = -1;
				}

				// Close finalizes the file only when this point was reached.
				IsInitialized = true;
			}
			finally
			{
				UnlockFile();
			}
		}

		public int Write(byte[] data, int offset, int length)
		{
			return Write(null, data, offset, length);
		}

		/// <summary>
		/// Returns 1 on success, a negative code from WriteFile, LOCKFILE_TIMEOUT when the
		/// share-mode mutex isn't acquired within 100 ms, or DISK_IO_ERROR for any IOException.
		/// </summary>
		public int Write(byte[] header, byte[] data, int offset, int length, PacketHeader aPacketHeader = null)
		{
			lock (lockObject)
			{
				if (!LockFile())
				{
					return LOCKFILE_TIMEOUT;
				}
				try
				{
					return WriteFile(header, data, offset, length, aPacketHeader);
				}
				catch (IOException)
				{
					return DISK_IO_ERROR;
				}
				finally
				{
					UnlockFile();
				}
			}
		}

		/// <summary>
		/// LOCKFILE_TIMEOUT (-1) falls to the default text.
		/// </summary>
		public static string ErrorCodeToString(int code)
		{
			switch (code)
			{
				case 0: return "Create file fail.";
				case DISK_IO_ERROR: return "Free disk space is too small.";
				case -11: return "Argument error.";
				case -12:
				case -13: return "Invalid packet length.";
				case -2: return "Can't parse packet.";
				case -3: return "Packet length error.";
				case -4: return "GPS Packet error.";
				case -5: return "Ipf file structure error.";
				default: return "write data fail.";
			}
		}

		private int WriteFile(byte[] header, byte[] data, int offset, int length, PacketHeader aPacketHeader = null)
		{
			if (data == null || offset < 0 || length <= 0)
			{
				return -11;
			}
			// header.Length为12
			if (header != null && data.Length < offset + length)
			{
				return -12;
			}
			// header.Length为12
			if (header == null && data.Length < offset + length)
			{
				return -13;
			}

			// Returns 0 after Close; ErrorCodeToString maps 0 to "Create file fail.".
			if (!IsOpened)
			{
				return 0;
			}
			else
			{
				bool parseSuccess;
				// A separate header is parsed from index 0 or taken as given; otherwise the first
				// 12 bytes of data at offset are parsed.
				if (header != null)
				{
					if (aPacketHeader == null)
					{
						parseSuccess = PacketHeader.Parse(currentPacketHeader, header, 0);
					}
					else
					{
						parseSuccess = true;
						currentPacketHeader = aPacketHeader;
					}
				}
				else
				{
					parseSuccess = PacketHeader.Parse(currentPacketHeader, data, offset);
				}
				if (!parseSuccess)
				{
					return -2;
				}
				// PacketHeader.Length counts the 12 header bytes plus the payload: for Length 40,
				// a separate header needs length 28 and an embedded one needs length 40.
				if (!(header != null && currentPacketHeader.Length - 12 == length)
					&& !(header == null && currentPacketHeader.Length == length))
				{
					return -3;
				}				

				if (newestTimeStamp < currentPacketHeader.TimeStamp
				&& PacketHeader.IsValidFileTimeMessageId(currentPacketHeader.MessageId))
				{
					if (currentPacketHeader.TimeStamp < PacketHeader.MaxTimestamp)
					{
						newestTimeStamp = currentPacketHeader.TimeStamp;
					}
				}

				if (allBeginTimestamp == 0)
				  allBeginTimestamp = currentPacketHeader.TimeStamp;
				if (allEndTimestamp < currentPacketHeader.TimeStamp)
					allEndTimestamp = currentPacketHeader.TimeStamp;
								
				// The header begin time is set once, at the first packet that moves
				// newestTimeStamp off zero, and the header is rewritten at once.
				if (fileHeader.FixedPart.BeginTime == 0 && newestTimeStamp != 0)
				{
					UpdateBeginTime(newestTimeStamp);
				}

				if (GPSPacket.IsGpsPacket(currentPacketHeader))
				{
					// The indoor adjustment rewrites coordinate bytes inside data before the parse
					// below, so both the stored packet and the bounding boxes use adjusted values.
					if (indoorGPSOffsetExists)
                    {
						AdjustIndoorGPS(header, data, offset, length);
                    }

					// The payload starts at offset when the header is separate and 12 bytes later
					// when it is embedded.
					if (!GPSPacket.Parse(lastGPSPacket, data, header != null ? offset : offset + 12,
						currentPacketHeader))
					{
						return -4;
					}
					RefreshGPS();
				}

				UpdateLogcodeNum(currentPacketHeader.MessageId);
				// Header and segment rewrites move the position back, so the append seeks to the
				// end; a mismatch with the stream length rejects the packet with -5.
				long count = _writer.BaseStream.Seek(0, SeekOrigin.End);
				if (count != fileStream.Length)
				{
					return -5;
				}
				// Only a separate header's 12 bytes are added here; an embedded header is already
				// inside length.
				if (header != null)
				{
					_writer.Write(header, 0, 12);
					TotalDataBytes += 12;
				}
					
				_writer.Write(data, offset, length);			
				_lastWritePosition = _writer.BaseStream.Position;
				fileHeader.FixedPart.TotalPackets++;

				currentBlock.FixedPart.Count++;
				// A block holds 255 packets, so each per-id count fits the byte stored in the
				// block index.
				if (currentBlock.FixedPart.Count >= 255)
				{
					WriteCurrentBlockIndex();
					// The segment starts with Count 1 for block 0 and gains one per closed block,
					// so this holds right after its 256th block is written.
					if (currentSegment.FixedPart.Count >= 256	//segment满了也需要结束将segment写入文件
					)
					{
						WriteCurrentSegment(true);
						// The segment table holds 256 entries; when it is full, the packet stays
						// written but -5 is returned and no new segment is opened.
						if (fileHeader.FixedPart.SizeOfSegment >= 256)
						{
							return -5;
						}
					
						// The new segment record is reserved at the current end, after the block
						// record, and later rewritten in place by WriteCurrentSegment.
						currentSegment.ReInitialize();
						currentSegment.FixedPart.BeginTime = newestTimeStamp;
						currentSegment.FixedPart.Count = 0;
						fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment++]
							= (int)_writer.BaseStream.Position;

						StructConverter.StructToBytes(currentSegment.FixedPart, ref buffer);
						_writer.Write(buffer, 0, 17452);

						currentSegment.FixedPart.StartOffset = fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment - 1];
					}

					// The next block's packets begin right after the records just appended.
					currentBlock.ReInitialize();
					currentBlock.FixedPart.BeginTime = newestTimeStamp;
					currentBlock.FixedPart.PacketStartOffset = (int)_writer.BaseStream.Position;
					currentBlock.FixedPart.Count = 0;

					// CurrentBlockNo takes the slot for the next block, and Count now includes
					// that open block.
					currentSegment.CurrentBlockNo = currentSegment.FixedPart.Count++;
				}

				if (IsSupportShareRead)
				{
					WriteFileHeaderInMemory();
				}

				TotalDataBytes += length;

				return 1;
			}
		}		

		/// <summary>
		/// Example: id 0x1234 goes to array 1, entry 0x234; the first packet for an entry pushes it
		/// onto the front of that list, and later ones only raise Num.
		/// </summary>
		private void UpdateLogcodeNum(ushort messageid)
		{
			// Locked because this dictionary is handed to readers through IpfHeaderKeyInfo.
			lock (logcodeNumsDictionary)
			{								
				if (logcodeNumsDictionary.ContainsKey(messageid))
				{
					logcodeNumsDictionary[messageid]++;
				}
				else
				{
					logcodeNumsDictionary.Add(messageid, 1);
				}
			}

			int deviceid = (messageid & 0xf000) >> 12;
			int logid = messageid & 0xfff;
			if (logcodeNumsBlock[deviceid] == null)
			{
				logcodeNumsBlock[deviceid] = new LogcodeNumRecord[4096];
				for (int i = 0; i < logcodeNumsBlock[deviceid].Length; i++)
				{
					logcodeNumsBlock[deviceid][i].Next = -1;
				}
			}

			if (logcodeNumsBlock[deviceid][logid].Num == 0)
			{
				int next = logcodeNumHeadersBlock[deviceid];
				logcodeNumHeadersBlock[deviceid] = logid;
				logcodeNumsBlock[deviceid][logid].Next = next;
			}			
			logcodeNumsBlock[deviceid][logid].Num++;
		}

		/// <summary>
		/// Adds a closed block's count for one id into the segment lists, with the same
		/// push-on-first-count scheme.
		/// </summary>
		private void UpdateLogcodeNumSegment(int messageid,ushort num)
		{		
			int deviceid = (messageid & 0xf000) >> 12;
			int logid = messageid & 0xfff;
			if (logcodeNumsSegment[deviceid] == null)
			{
				logcodeNumsSegment[deviceid] = new LogcodeNumRecord[4096];
				for (int i = 0; i < logcodeNumsSegment[deviceid].Length; i++)
				{
					logcodeNumsSegment[deviceid][i].Next = -1;
				}
			}

			if (logcodeNumsSegment[deviceid][logid].Num == 0)
			{
				int next = logcodeNumHeadersSegment[deviceid];
				logcodeNumHeadersSegment[deviceid] = logid;
				logcodeNumsSegment[deviceid][logid].Next = next;
			}
			logcodeNumsSegment[deviceid][logid].Num += num;
		}

		/// <summary>
		/// Copies each block list's counts into the block index as bytes, adds them to the segment
		/// lists, and zeroes each visited entry so the next block starts empty; a repeated id is
		/// only traced.
		/// </summary>
		private void UpdateBlockMessageIds()
		{
			BlockIndex blockIndex = currentBlock;
		
			for (int i = 0; i < logcodeNumHeadersBlock.Length; i++) //16
			{
				if (logcodeNumHeadersBlock[i] == -1)
				{
					continue;
				}

				int next = logcodeNumHeadersBlock[i];
				while (next != -1)
				{
					int messageid = (i << 12) + next;
					if (!blockIndex.MessageIds.ContainsKey((ushort)messageid))
					{
						blockIndex.MessageIds.Add((ushort)messageid, (byte)logcodeNumsBlock[i][next].Num);
					}
					else
					{
						Trace.WriteLine(string.Format("IpfWrite 重复Key,device={0},logid={1},messageid={2}", i, messageid, next));
					}
					UpdateLogcodeNumSegment(messageid, logcodeNumsBlock[i][next].Num);
					int Nextnext = logcodeNumsBlock[i][next].Next;
					// Resetting Num to 0 lets UpdateLogcodeNum push the entry again; Next is
					// overwritten at that push.
					logcodeNumsBlock[i][next].Next = 0;
					logcodeNumsBlock[i][next].Num = 0;
					next = Nextnext;//清除数据
				}
				logcodeNumHeadersBlock[i] = -1;//清除数据
			}
		}

		/// <summary>
		/// Rebuilds the segment's id counts on each call; with done false the lists are kept so
		/// later blocks add to them, and with done true the counts also go into the file totals and
		/// the lists are cleared, so they are not added again.
		/// </summary>
		private void UpdateSegmentMessageIds(bool done)
		{
			SegmentIndex segmentIndex = currentSegment;			
			segmentIndex.MessageIds.Clear();
			
			for (int i = 0; i < logcodeNumHeadersSegment.Length; i++)
			{
				if (logcodeNumHeadersSegment[i] == -1)
				{
					continue;
				}

				int next = logcodeNumHeadersSegment[i];
				while (next != -1)
				{
					int messageid = (i << 12) + next;					
					if (!segmentIndex.MessageIds.ContainsKey((ushort)messageid))
					{
						segmentIndex.MessageIds.Add((ushort)messageid, logcodeNumsSegment[i][next].Num);
					}
					else
					{
						segmentIndex.MessageIds[(ushort)messageid] += logcodeNumsSegment[i][next].Num;
					}

					int Nextnext = logcodeNumsSegment[i][next].Next;
					if (done)
					{
						if (!fileHeader.MessageIds.ContainsKey((ushort)messageid))
						{
							fileHeader.MessageIds.Add((ushort)messageid, logcodeNumsSegment[i][next].Num);
						}
						else
						{
							fileHeader.MessageIds[(ushort)messageid] += logcodeNumsSegment[i][next].Num;
						}
						logcodeNumsSegment[i][next].Next = 0; // 清除
						logcodeNumsSegment[i][next].Num = 0; // 清除
					}
					next = Nextnext;
				}
				if (done)
				{
					logcodeNumHeadersSegment[i] = -1;//清除数据
				}
			}
		}

		/// <summary>
		/// int.MinValue in BeginLatitude marks an empty box; the block, segment and file boxes
		/// widen to include the fix, Begin holding minimums and End maximums.
		/// </summary>
		void RefreshGPS()
		{
			if (currentBlock.FixedPart.BeginLatitude == int.MinValue)
			{
				currentBlock.FixedPart.BeginLatitude = lastGPSPacket.Latitude;
				currentBlock.FixedPart.BeginLongitude = lastGPSPacket.Longitude;
				currentBlock.FixedPart.EndLatitude = lastGPSPacket.Latitude;
				currentBlock.FixedPart.EndLongitude = lastGPSPacket.Longitude;
			}
			else
			{
				currentBlock.FixedPart.BeginLatitude = Math.Min(lastGPSPacket.Latitude, currentBlock.FixedPart.BeginLatitude);
				currentBlock.FixedPart.BeginLongitude = Math.Min(lastGPSPacket.Longitude, currentBlock.FixedPart.BeginLongitude);
				currentBlock.FixedPart.EndLatitude = Math.Max(lastGPSPacket.Latitude, currentBlock.FixedPart.EndLatitude);
				currentBlock.FixedPart.EndLongitude = Math.Max(lastGPSPacket.Longitude, currentBlock.FixedPart.EndLongitude);
			}

			if (currentSegment.FixedPart.BeginLatitude == int.MinValue)
			{
				currentSegment.FixedPart.BeginLatitude = lastGPSPacket.Latitude;
				currentSegment.FixedPart.BeginLongitude = lastGPSPacket.Longitude;
				currentSegment.FixedPart.EndLatitude = lastGPSPacket.Latitude;
				currentSegment.FixedPart.EndLongitude = lastGPSPacket.Longitude;
			}
			else
			{
				currentSegment.FixedPart.BeginLatitude = Math.Min(lastGPSPacket.Latitude, currentSegment.FixedPart.BeginLatitude);
				currentSegment.FixedPart.BeginLongitude = Math.Min(lastGPSPacket.Longitude, currentSegment.FixedPart.BeginLongitude);
				currentSegment.FixedPart.EndLatitude = Math.Max(lastGPSPacket.Latitude, currentSegment.FixedPart.EndLatitude);
				currentSegment.FixedPart.EndLongitude = Math.Max(lastGPSPacket.Longitude, currentSegment.FixedPart.EndLongitude);
			}

			if (fileHeader.FixedPart.BeginLatitude == int.MinValue)
			{
				fileHeader.FixedPart.BeginLatitude = lastGPSPacket.Latitude;
				fileHeader.FixedPart.BeginLongitude = lastGPSPacket.Longitude;
				fileHeader.FixedPart.EndLatitude = lastGPSPacket.Latitude;
				fileHeader.FixedPart.EndLongitude = lastGPSPacket.Longitude;
			}
			else
			{
				fileHeader.FixedPart.BeginLatitude = Math.Min(lastGPSPacket.Latitude, fileHeader.FixedPart.BeginLatitude);
				fileHeader.FixedPart.BeginLongitude = Math.Min(lastGPSPacket.Longitude, fileHeader.FixedPart.BeginLongitude);
				fileHeader.FixedPart.EndLatitude = Math.Max(lastGPSPacket.Latitude, fileHeader.FixedPart.EndLatitude);
				fileHeader.FixedPart.EndLongitude = Math.Max(lastGPSPacket.Longitude, fileHeader.FixedPart.EndLongitude);
			}

			// Distance is added only for two non-zero fixes more than Timestamp500ms apart; the
			// rate is distance × 1,000,000 / gap, so 2000 m over 4,000,000 gives 500, above 250
			// with over 1000 m, and is logged instead of added; the last fix moves either way.
			if ((lastGpsLatitude != 0 || lastGpsLongitude != 0) && 
				lastGPSPacket.Latitude != 0 && lastGPSPacket.Longitude != 0)
			{
				if (Math.Abs(lastGPSPacket.header.TimeStamp - lastGpsTimeStamp) > Timestamp500ms)
				{
					long distance = GisDistance.GetDistanceMeter(lastGpsLatitude, lastGpsLongitude, lastGPSPacket.Latitude, lastGPSPacket.Longitude);
					long deltaTimestamp = lastGPSPacket.header.TimeStamp - lastGpsTimeStamp;
					double exception = (double)(distance * 1000000) / deltaTimestamp;
					if (distance > 1000 && exception > 250.0)
					{
						LoggingService.Error("GPS异常点：lat=" + lastGPSPacket.Lat + ",long=" + lastGPSPacket.Long);
					}
					else
					{
						fileHeader.FixedPart.GpsDistance += distance;
					}
					lastGpsLatitude = lastGPSPacket.Latitude;
					lastGpsLongitude = lastGPSPacket.Longitude;
					lastGpsTimeStamp = lastGPSPacket.header.TimeStamp;
				}
			}
			// Seeds the reference fix from the first packet, or from the next one while it is
			// still 0,0.
			if (lastGpsLatitude == 0 && lastGpsLongitude == 0)
			{
				lastGpsLatitude = lastGPSPacket.Latitude;
				lastGpsLongitude = lastGPSPacket.Longitude;
				lastGpsTimeStamp = lastGPSPacket.header.TimeStamp;
			}
		}

		/// <summary>
		/// Closes the open block: folds its counts into the block index and segment lists, sets its
		/// times, and appends the 48-byte fixed part plus the variable id list.
		/// </summary>
		private void WriteCurrentBlockIndex()
		{
			if (fileHeader.FixedPart.FirstBlockEndTime == 0)
			{
				fileHeader.FixedPart.FirstBlockEndTime = newestTimeStamp;
			}

			UpdateBlockMessageIds();

			if (currentBlock.FixedPart.BeginTime == 0)
			{
				currentBlock.FixedPart.BeginTime = newestTimeStamp;
			}
			currentBlock.FixedPart.EndTime = newestTimeStamp;			

			int numBytes = currentBlock.FillMessageId(ref tempBlockBuffer, 0);
			// PacketLength is the whole record size: fixed part plus id bytes.
			currentBlock.FixedPart.PacketLength = (short)(48 + numBytes);

			long count = _writer.BaseStream.Seek(0, SeekOrigin.End);
			// On a position mismatch the record is neither written nor recorded in the segment.
			if (count != fileStream.Length)
			{
				return;

			}
			// The segment records where this block's index record starts, not where its packets
			// start.
			currentSegment.BlockIndexOffsets[currentSegment.CurrentBlockNo] = (int)_writer.BaseStream.Position;
			StructConverter.StructToBytes(currentBlock.FixedPart, ref buffer);
			_writer.Write(buffer, 0, 48);

			_writer.Write(tempBlockBuffer, 0, numBytes);

			// Share-mode readers see the new block only once the segment and header are rewritten
			// and flushed.
			if (IsSupportShareRead)
			{
				WriteCurrentSegment();
				WriteFileHeader();
				_writer.Flush();
				WriteFileHeaderInMemory();
			}
		}

		/// <summary>
		/// Rewrites the newest segment's record in its reserved slot, then restores the previous
		/// position so appends continue at the end.
		/// </summary>
		private void WriteCurrentSegment(bool done = false)
		{
			int currentOffset = (int)_writer.BaseStream.Position;

			UpdateSegmentMessageIds(done);

			// Only the final write fills a missing begin time; interim writes just move EndTime.
			if (done && currentSegment.FixedPart.BeginTime == 0)
			{
				currentSegment.FixedPart.BeginTime = newestTimeStamp;
			}
			currentSegment.FixedPart.EndTime = newestTimeStamp;

			int offset = fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment - 1];
			long count = _writer.Seek(offset, SeekOrigin.Begin);
			if (count != offset)
			{
				return;
			}

			try
			{				
				currentSegment.FillMessageId();
				currentSegment.FillBlockIndexOffsets();

				StructConverter.StructToBytes(currentSegment.FixedPart, ref buffer);
				_writer.Write(buffer, 0, 17452);
			}
			finally
			{
				_writer.Seek(currentOffset, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// ipfHeaderKeyInfo exists only after LockFile ran in share mode; the dictionary reference
		/// is handed over once, so readers see later counts without further copying.
		/// </summary>
		private void WriteFileHeaderInMemory()
		{
			if (ipfHeaderKeyInfo != null)
			{				
				if (ipfHeaderKeyInfo.LogcodeNumsDictionary == null)
				{
					ipfHeaderKeyInfo.LogcodeNumsDictionary = logcodeNumsDictionary;
				}
				ipfHeaderKeyInfo.TimeOffset = timeOffset;
				ipfHeaderKeyInfo.BeginTimestamp = fileHeader.FixedPart.BeginTime;
				ipfHeaderKeyInfo.EndTimestamp = fileHeader.FixedPart.EndTime;
				ipfHeaderKeyInfo.TotalPackets = fileHeader.FixedPart.TotalPackets;
			}
		}

		/// <summary>
		/// Writes the full header at offset 0 and returns to the previous position; computerTime
		/// and timeOffset reach the file only through this call.
		/// </summary>
		private void WriteFileHeader(bool isDone = false)
		{			
			fileHeader.FixedPart.TimeOffset = timeOffset;

			int offset = (int)_writer.BaseStream.Position;
			
			fileHeader.FixedPart.ComputerTime = computerTime;
			fileHeader.FixedPart.EndTime = newestTimeStamp;
			// 把文件结尾的2个时间修一下,防止录数中间切断
			if (isDone)
			{
				// At close, times never set from valid file-time packets fall back to the raw
				// first and last packet timestamps.
				if (fileHeader.FixedPart.BeginTime == 0)
				{
					fileHeader.FixedPart.BeginTime = allBeginTimestamp;
				}
				if (fileHeader.FixedPart.EndTime == 0)
				{
					fileHeader.FixedPart.EndTime = allEndTimestamp;
				}
			}

			fileHeader.FillMessageId();
			fileHeader.FillSegmentIndexOffsets();

			StructConverter.StructToBytes(fileHeader.FixedPart, ref buffer);

			_writer.Seek(0, SeekOrigin.Begin);
			try
			{
				_writer.Write(buffer, 0, 26024);
			}
			finally
			{
				_writer.Seek(offset, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Pending block and segment records go in first, then the hash over bytes after the
		/// header, then the header, so the hash covers every index record and the header holding it
		/// stays outside the hashed range; without the lock nothing is finalized.
		/// </summary>
		private void WriteDone()
		{
			if (!LockFile())
			{
				return;
			}

			try
			{
				if (currentBlock.FixedPart.Count > 0)
				{
					WriteCurrentBlockIndex();
				}
				if (currentSegment.FixedPart.Count > 0)
				{
					WriteCurrentSegment(true);
				}

				CheckRecrodTime();

				fileHeader.FixedPart.Status = 1;

				if (Signature)
				{
					ComputeHash();
				}

				WriteFileHeader(true);
			}
			finally
			{
				UnlockFile();
			}
		}

		/// <summary>
		/// Hashes from offset 26024 to the end of the stream; on any exception the signature is
		/// left unset, and the position ends at the stream end for WriteFileHeader to restore.
		/// </summary>
		private void ComputeHash()
		{
			MD5 md5 = new MD5CryptoServiceProvider();

			const int kFileHeaderSize = 26024;
			
			_writer.BaseStream.Seek(kFileHeaderSize, SeekOrigin.Begin);
			byte[] hashData;
			try
			{
				hashData = md5.ComputeHash(_writer.BaseStream);
			}
			catch (Exception)
			{			
				return;
			}
			fileHeader.SetSignData(hashData);
		}

		/// <summary>
		/// Must be set before Close for the MD5 to be stored in the header.
		/// </summary>
		public bool Signature { get; set; }

		/// <summary>
		/// Copies data into a zeroed 17-byte buffer and then into the header's Imsi field, so
		/// shorter input is zero-padded and longer input throws from CopyTo; fileHeader exists only
		/// after Open.
		/// </summary>
		public void SetImsi(byte[] data)
		{
			unsafe
			{
				fixed (byte* dest = fileHeader.FixedPart.Imsi)
				{
					byte[] temp =new byte[17];
					data.CopyTo(temp,0);
					System.Runtime.InteropServices.Marshal.Copy(temp, 0, (IntPtr)dest, 17);
				}
			}
		}

		public bool SetComputerTime(long time)
		{
			computerTime = time;

			return true;

		}
		/// <summary>
		/// Also fills block and segment begin times still at 0, then rewrites the header at once.
		/// </summary>
		private void UpdateBeginTime(long timestamp)
		{
			fileHeader.FixedPart.BeginTime = timestamp;
			if (currentSegment != null && currentSegment.FixedPart.BeginTime == 0)
			{
				currentSegment.FixedPart.BeginTime = timestamp;
			}
			if (currentBlock != null && currentBlock.FixedPart.BeginTime == 0)
			{
				currentBlock.FixedPart.BeginTime = timestamp;
			}
			WriteFileHeader();
		}

		/// <summary>
		/// A valid BeginTime (above 0, below MaxTimestamp) is used directly; otherwise the current
		/// local time is used.
		/// </summary>
		private void CheckRecrodTime()
		{
			// Runs from WriteDone before the final header write, so the chosen value is stored in
			// the file.
			if (fileHeader.FixedPart.RecordingTime == 0)
			{
				if (fileHeader.FixedPart.BeginTime > 0 && fileHeader.FixedPart.BeginTime < PacketHeader.MaxTimestamp)
				{
					// 移动终端的时间戳和GPS时间一致
					fileHeader.FixedPart.RecordingTime = fileHeader.FixedPart.BeginTime;
				}
				else
				{
					fileHeader.FixedPart.RecordingTime = PacketHeader.DateTimeToCount(DateTime.Now);
				}
			}
		}

		public void Close()
		{
			lock (lockObject)
			{
				if (IsOpened)
				{
					if (IsInitialized)
					{
						WriteDone();
					}
					_writer.Flush();

					// Memory mode copies the whole stream to fileName with FileMode.Create,
					// replacing any existing file.
					if (isMemoryStreamMode)
					{
						MemoryStreamToFile();
					}

					// IsOpened is cleared under the registry lock so IsWriting and GetFileStream
					// see a consistent state; while callers still hold the stream, closing and
					// unregistering wait for the last CloseFileStream.
					lock (dictWriters)
					{
						IsOpened = false;
						if (referenceCount == 0)
						{
							_writer.Close();
							fileStream.Close();
							fileStream.Dispose();
							RemoveWriter(fileName);
							ClearIpfFileHeaderInfo();
							GC.Collect();
						}
					}
				}
			}
		}

		private void MemoryStreamToFile()
		{
			MemoryStream memoryStream = fileStream as MemoryStream;
			if (memoryStream == null)
			{
				throw new IpfFileException("Save to file fail.");
			}

			FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
			memoryStream.WriteTo(file);
			file.Close();
			file.Dispose();
		}

		/// <summary>
		/// Stored only; GetTimeOffset reports the header value, which changes at the next header
		/// rewrite.
		/// </summary>
		public void SetTimeOffset(long offset)
		{
			timeOffset = offset;
		}

		public long GetTimeOffset()
		{
			if (fileHeader == null)
			{
				return 0;
			}
			return fileHeader.FixedPart.TimeOffset;
		}

		/// <summary>
		/// mutexName is set only when share mode created a mutex.
		/// </summary>
		private void ClearIpfFileHeaderInfo()
		{
			if (mutexName == null)
			{
				return;
			}
			lock (IpfHeaderKeyInfoDict)
			{
				if (IpfHeaderKeyInfoDict.ContainsKey(mutexName))
				{
					IpfHeaderKeyInfoDict.Remove(mutexName);
				}
			}
		}

		/// <summary>
		/// Keyed by mutex name, not file name, so lookups must use the transformed name.
		/// </summary>
		static Dictionary<string, IpfHeaderKeyInfo> IpfHeaderKeyInfoDict = new Dictionary<string, IpfHeaderKeyInfo>();

		/// <summary>
		/// Keys are mutex names as built in LockFile, for example C__data_a.ipf for C:\data\a.ipf.
		/// </summary>
		public static IpfHeaderKeyInfo GetIpfHeaderKeyInfo(string fileName)
		{
			lock (IpfHeaderKeyInfoDict)
			{
				if (IpfHeaderKeyInfoDict.ContainsKey(fileName))
				{
					return IpfHeaderKeyInfoDict[fileName];
				}
			}
			return null;
		}
		#region LockFile

		private System.Threading.Mutex accessMutex;
		private string mutexName;
		private IpfHeaderKeyInfo ipfHeaderKeyInfo;

		private void Log(string msg)
		{
			System.Diagnostics.Trace.WriteLine(msg);
		}

		/// <summary>
		/// Non-share modes skip locking; the mutex is created once, named after the file with
		/// backslashes and colons replaced by underscores, and waits up to 100 ms, returning false
		/// on timeout or a wait exception.
		/// </summary>
		private bool LockFile()
		{
			if (!IsSupportShareRead)
			{
				return true;
			}
			if (accessMutex == null)
			{
				try
				{
					mutexName = fileName.Replace(@"\", "_");
					mutexName = mutexName.Replace(":", "_");

					ipfHeaderKeyInfo = AddMutexNameToList(mutexName);//存到列表里
					
					accessMutex = new System.Threading.Mutex(false, mutexName);
				}
				catch (Exception ex)
				{
					this.Log("Fail to create Mutex in ipfWriter." + ex.Message);
				}
			}

			if (accessMutex != null)
			{
				try
				{
					if (!accessMutex.WaitOne(100))
					{
						Log("Fail to call Mutex.WaitOne in ipfWriter OutOfTime.");
						return false;
					}
				}
				catch (Exception ex)
				{
					Log("Fail to call Mutex.WaitOne in ipfWriter." + ex.Message);
					return false;
				}
			}
			return true;
		}

		//把mutexName名称记录到IpfHeaderKeyInfoDict里
		private IpfHeaderKeyInfo AddMutexNameToList(string s)
		{
			// An existing entry is reused so all writers of one name share the same object.
			lock (IpfHeaderKeyInfoDict)
			{
				if (IpfHeaderKeyInfoDict.ContainsKey(s))
				{
					return IpfHeaderKeyInfoDict[s];
				}
				IpfHeaderKeyInfo ihki = new IpfHeaderKeyInfo();
				IpfHeaderKeyInfoDict.Add(s, ihki);
				return ihki;
			}
		}

		/// <summary>
		/// Release failures are logged and reported as false; the callers here do not check it.
		/// </summary>
		private bool UnlockFile()
		{
			if (!IsSupportShareRead)
			{
				return true;
			}
			if (accessMutex != null)
			{
				try
				{
					accessMutex.ReleaseMutex();
				}
				catch (Exception ex)
				{
					Log("Fail to call Mutex.ReleaseMutex in ipfWriter." + ex.Message);
					return false;
				}
			}
			return true;
		}
		#endregion

		/// <summary>
		/// Runs without Close, so an unclosed writer's file is not finalized here.
		/// </summary>
		~IpfWriter()
		{
			Dispose(false);			
		}

		void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{ 					
					Close();
				}
			}
			disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);			
			GC.Collect();
		}

		private bool indoorGPSOffsetExists = false;
		private double indoorGPS_lon1 = 0;
		private double indoorGPS_lat1 = 0;
		private double indoorGPS_lon2 = 0;
		private double indoorGPS_lat2 = 0;
		private double indoor_angle = 0;
		private int indoor_width = 0;
		private int indoor_height = 0;
		/// <summary>
		/// Enables indoor adjustment for each later GPS packet; % keeps the sign, so 370 becomes 10
		/// and -30 stays -30.
		/// </summary>
		public void setIndoorGPSOffset(double lon1, double lat1, double lon2, double lat2,double angle, int imageWidth, int imageHeight)
		{		
			this.indoorGPS_lon1 = lon1; // 左上角
			this.indoorGPS_lat1 = lat1;
			this.indoorGPS_lon2 = lon2; // 右下角
			this.indoorGPS_lat2 = lat2;
			this.indoorGPSOffsetExists = true;
			this.indoor_angle = angle % 360; // 颠倒角度值
			this.indoor_width = imageWidth;
			this.indoor_height = imageHeight;
		}

		/// <summary>
		/// Treats the packet's Lat and Long as fractions across the rectangle and changes nothing
		/// if parsing fails or either is outside 0 to 1; lat1 30, lat2 31 and Lat 0.25 give 30.25
		/// before rotation about the first corner.
		/// </summary>
		void AdjustIndoorGPS(byte[] header, byte[] data, int offset, int length)
		{			
			if (!GPSPacket.Parse(lastGPSPacket, data, header != null ? offset : offset + 12,
						currentPacketHeader))
			{
				return;
			}
			if (lastGPSPacket.Lat < 0 || lastGPSPacket.Lat > 1
			|| lastGPSPacket.Long < 0 || lastGPSPacket.Long > 1)
			{
				return;
			}
			double lat = indoorGPS_lat1 + (indoorGPS_lat2 - indoorGPS_lat1) * lastGPSPacket.Lat;
			double lon = indoorGPS_lon1 + (indoorGPS_lon2 - indoorGPS_lon1) * lastGPSPacket.Long;

			double adjustLon, adjustLat;
			IndoorGpsConverter.Rotate(indoorGPS_lon1, indoorGPS_lat1, lon, lat, this.indoor_angle, out adjustLon, out adjustLat);

			// 需要保证数据格式前面为000.00000,
			string text_lon = adjustLon.ToString("000.00000", System.Globalization.CultureInfo.InvariantCulture);
			// Example: 121.5 formats as 121.50000, gains a plus sign and loses the dot, giving the
			// nine characters +12150000.
			if (adjustLon >= 0)
			{
				text_lon = "+" + text_lon;
			}
			char[] charArray = text_lon.Replace(".", string.Empty).ToCharArray();
			// Longitude characters start 10 bytes into the payload; latitude characters follow
			// directly after them.
			int dest_offset = (header != null ? offset : offset + 12) + 10;
			foreach (char c in charArray)
			{
				data[dest_offset++] = (byte)c;
			}

			// 需要保证数据格式前面为00.00000，
			string text_lat = adjustLat.ToString("00.00000", System.Globalization.CultureInfo.InvariantCulture);
			// Example: 31.25 becomes +3125000, eight characters.
			if (adjustLat >= 0)
			{
				text_lat = "+" + text_lat;
			}
			charArray = text_lat.Replace(".", string.Empty).ToCharArray();
			foreach (char c in charArray)
			{
				data[dest_offset++] = (byte)c;
			}
		}
	}
}
