/*
 * Maps a file header between its in-memory fields and its byte layout. A fixed-layout struct holds
 * most of the header; its message-id table and segment-offset table are packed into the struct's
 * fixed byte buffers by the Fill methods and unpacked by the FromBytes methods. A block of
 * version-4 fields starting at byte 26024 is written and read directly against a byte array.
 * FromBytes puts the pieces together in order: it converts the struct first, then unpacks both
 * tables from it, then reads the version-4 block. Static helpers build a new header from a source
 * file's extension and look for the data file next to an index file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace DorveTia.IO.Ipf.v4
{
	/// <summary>
	/// 片区索引头
	/// </summary>
	class FileHeader
	{
		public static readonly byte VERSION_4 = 4;
		/// <summary>
		/// 文件头固定部分
		/// </summary>
		public Ipf.FileInfo.FileHeaderFixedPart FixedPart;
		/// <summary>
		/// message长度信息
		/// </summary>
		public Dictionary<UInt16, Int32> MessageIds;
		/// <summary>
		/// 片区偏移量列表
		/// </summary>
		public Int32[] SegmentIndexOffsets;
		/// <summary>
		/// 本包扩展长度
		/// </summary>
		public UInt16 PacketIndexExtendLength;
		/// <summary>
		/// 数据文件类型
		/// </summary>
		public byte DataFileType;
		/// <summary>
		/// 数据文件个数
		/// </summary>
		public byte DataFileNum;
		/// <summary>
		/// 数据文件名称列表
		/// </summary>
		public List<string> DataFileNames;
		/// <summary>
		/// 数据文件大小
		/// </summary>
		public UInt32 DataFileSize;
		/// <summary>
		/// 最后包的尾位置。
		/// </summary>
		public UInt32 LastPacketEnd;
		/// <summary>
		/// 解析文件中GPS偏移位置(相对于文件开始而言的偏移)
		/// </summary>
		public UInt32 CuLocalGpsOffset;
		/// <summary>
		/// 组合秘钥
		/// </summary>
		public UInt32 GroupIdentity;

		public FileHeader()
		{
			this.MessageIds = new Dictionary<ushort, int>();
			// 256 slots, matching the 256 entries that SegmentIndexOffsetsFromBytes reads.
			this.SegmentIndexOffsets = new int[256];
			this.DataFileNames = new List<string>();
		}

		const int V4_PART_LENGTH = 11776;
		const int V4_LOGCODE_EXTEND_LENGTH = 0;

		/// <summary>
		/// 文件头固定部分长度
		/// </summary>
		public const int FileHeaderLength = 37800;
		/// <summary>
		/// Matches the layout below: 26024 + 2 + 1 + 1 gives 26028, plus one 512-byte name slot
		/// gives 26540, and three 4-byte fields bring GroupIdentity to 26552. UE_VERSION_OFFSET
		/// follows 4 bytes later.
		/// </summary>
		public const int GROUP_IDENTITY_OFFSET = 26552;
		public const int UE_VERSION_OFFSET = 26556;
		public const int UE_VERSION_LENGTH = 32;

		/// <summary>
		/// Positions are absolute from the start of buffer, while ReadV4PartFromBytes adds its
		/// offset. Each name takes a 512-byte slot. The reader reads one slot, so the two agree on
		/// the trailing field positions when DataFileNames holds one name.
		/// </summary>
		public void ConvertV4PartToBytes(ref byte[] buffer, bool isPcapFile)
		{
			// PacketIndexExtendLength
			int nextPosition = 26024;
			ByteConverter.GetBytes(this.PacketIndexExtendLength, buffer, nextPosition);
			nextPosition += 2;

			// DataFileType
			if (isPcapFile)
			{
				DataFileType = 2;
			}
			ByteConverter.GetBytes(this.DataFileType, buffer, nextPosition);
			nextPosition += 1;

			// DataFileNum
			this.DataFileNum = (byte)this.DataFileNames.Count;
			ByteConverter.GetBytes(this.DataFileNum, buffer, nextPosition);
			nextPosition += 1;

			// DataFileNames
			int pp = nextPosition;
			foreach (string fileName in this.DataFileNames)
			{
				nextPosition = pp;
				if (string.IsNullOrEmpty(fileName))
				{
					throw new IpfFileException("Data file name is null.");
				}

				if (fileName.Length > 256)
				{
					throw new IpfFileException("Data file name out of 256.");
				}

				// Written with Encoding.Default, which ReadV4PartFromBytes and the readers decode.
				byte[] bytes = Encoding.Default.GetBytes(fileName);
				// Bytes after the name keep whatever the buffer already held. A zeroed buffer
				// therefore gives NUL padding.
				Buffer.BlockCopy(bytes, 0, buffer, nextPosition, bytes.Length);

				pp += 512;
			}
			nextPosition = pp;
			ByteConverter.GetBytes(this.LastPacketEnd, buffer, nextPosition);
			nextPosition += 4;

			ByteConverter.GetBytes(this.DataFileSize, buffer, nextPosition);
			nextPosition += 4;

			ByteConverter.GetBytes(this.CuLocalGpsOffset, buffer, nextPosition);
			nextPosition += 4;

			ByteConverter.GetBytes(this.GroupIdentity, buffer, nextPosition);
		}

		/// <summary>
		/// Mirrors ConvertV4PartToBytes, reading from offset + 26024, and replaces DataFileNames
		/// with the single name it reads.
		/// </summary>
		public void ReadV4PartFromBytes(byte[] buffer, int offset)
		{
			// PacketIndexExtendLength
			int nextPosition = offset + 26024;
			this.PacketIndexExtendLength = BitConverter.ToUInt16(buffer, nextPosition);
			nextPosition += 2;

			// DataFileType
			this.DataFileType = buffer[nextPosition];
			nextPosition += 1;

			// DataFileNum
			this.DataFileNum = buffer[nextPosition];
			nextPosition += 1;

			// DataFileNames
			this.DataFileNames.Clear();
			int pp = nextPosition;
			for (int i = 0; i < 1; i++)
			{
				nextPosition = pp;
				// Reads 256 bytes with Encoding.Default, as written, so unused slot bytes stay in the
				// string as trailing '\0' characters.
				string fileName = Encoding.Default.GetString(buffer, nextPosition, 256);
				this.DataFileNames.Add(fileName);

				pp += 512;
			}
			nextPosition = pp;
			this.LastPacketEnd = BitConverter.ToUInt32(buffer, nextPosition);
			nextPosition += 4;

			this.DataFileSize = BitConverter.ToUInt32(buffer, nextPosition);
			nextPosition += 4;

			this.CuLocalGpsOffset = BitConverter.ToUInt32(buffer, nextPosition);
			nextPosition += 4;

			this.GroupIdentity = BitConverter.ToUInt32(buffer, nextPosition);
		}

		/// <summary>
		/// FixedPart is a struct field, so these assignments change the header's own copy in place.
		/// </summary>
		public unsafe static FileHeader NewFileHeader(string sourceFiletype, byte[] fileID)
		{
			FileHeader header = new FileHeader();

			// Set unused items.
			header.FixedPart.PacketMessageId = 1;
			header.FixedPart.PacketLength = FileHeaderLength;
			header.FixedPart.Version = FileInfo.FileHeader.VERSION_4;
			header.FixedPart.BeginLatitude = Int32.MinValue;
			header.FixedPart.BeginLongitude = Int32.MinValue;
			header.FixedPart.EndLatitude = Int32.MinValue;
			header.FixedPart.EndLongitude = Int32.MinValue;
			header.FixedPart.Status = 0;

			// Randomized file ID with .Net system function.
			byte[] seed = fileID;
			if (fileID == null)
			{
				seed = Guid.NewGuid().ToByteArray();
			}
			
			header.PacketIndexExtendLength = 2;
			fixed (byte* p = header.FixedPart.FileId)
			{
				// Copies every byte of seed into FileId. A null fileID is replaced by a 16-byte
				// GUID, and a caller-supplied ID must fit FileId.
				System.Runtime.InteropServices.Marshal.Copy(seed, 0, (IntPtr)p, seed.Length);
			}

			header.PacketIndexExtendLength = 2;
			// Extension decides the type: .dlf, .dtf, .mdm and .skz give 1, .pcap gives 2, and .cu
			// gives 4. Any other extension leaves the type at 0. A null sourceFiletype throws.
			if (sourceFiletype.EndsWith(".dlf", StringComparison.OrdinalIgnoreCase)
				|| sourceFiletype.EndsWith(".dtf", StringComparison.OrdinalIgnoreCase)
				|| sourceFiletype.EndsWith(".mdm", StringComparison.OrdinalIgnoreCase) || sourceFiletype.EndsWith(".skz", StringComparison.OrdinalIgnoreCase))
			{
				header.DataFileType = 1;
			}
			else if (sourceFiletype.EndsWith(".pcap", StringComparison.OrdinalIgnoreCase))
			{
				header.DataFileType = 2;
			}
			else if (sourceFiletype.EndsWith(".cu", StringComparison.OrdinalIgnoreCase))
			{
				header.DataFileType = 4;
			}

			return header;
		}

		public static FileHeader FromBytes(byte[] data, int offset, int length)
		{
			FileHeader header = new FileHeader();

			// Convert into a struct form by Marshal.
			header.FixedPart = (FileInfo.FileHeaderFixedPart)Marshal.StructConverter.BytesToStruct(data, offset, typeof(FileInfo.FileHeaderFixedPart));

			// Decode the serialized elements.
			header.MessageIdsFromBytes();
			header.SegmentIndexOffsetsFromBytes();
			header.ReadV4PartFromBytes(data, offset);
			return header;
		}

		/// <summary>
		/// Packs each pair as 6 little-endian bytes, 2 for the key and 4 for the value. For
		/// example, key 0x0102 with value 300 gives 02 01 2C 01 00 00. Entries follow dictionary
		/// enumeration order, at most 4096 of them, and bytes past the last entry are left
		/// untouched.
		/// </summary>
		public unsafe void FillMessageId()
		{
			int next = 0;
			int length = 0;
			uint key = 0;

			// 最多4096个
			int editionInterval = 0;
			foreach (KeyValuePair<ushort, int> kv in MessageIds)
			{
				key = kv.Key;
				fixed (byte* p = FixedPart.MessageIds)
				{
					p[next++] = (byte)(key & 0xff);
					key >>= 8;
					p[next++] = (byte)(key & 0xff);

					length = kv.Value;
					p[next++] = (byte)(length & 0xff);
					length >>= 8;
					p[next++] = (byte)(length & 0xff);
					length >>= 8;
					p[next++] = (byte)(length & 0xff);
					length >>= 8;
					p[next++] = (byte)(length & 0xff);
				}

				editionInterval++;
				if (editionInterval >= 4096)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Reads 6-byte records until it meets a key of 0 or has read 4096 records. The first value
		/// for a duplicate key wins, and a record with key 0 ends the table.
		/// </summary>
		public unsafe void MessageIdsFromBytes()
		{
			this.MessageIds.Clear();

			int key = 0;
			int value = 0;
			int next = 0;
			int editionInterval = 0;
			while (editionInterval < 4096)
			{
				fixed (byte* p = FixedPart.MessageIds)
				{
					// C# evaluates the operands left to right, so the first byte read is the low
					// byte.
					key = p[next++] + (p[next++] << 8);
					value = p[next++] + (p[next++] << 8) + (p[next++] << 16) + (p[next++] << 24);
				}
				if (key == 0)
				{
					return;
				}
				if (!this.MessageIds.ContainsKey((ushort)key))
				{
					this.MessageIds.Add((ushort)key, value);
				}
				editionInterval++;
			}
		}

		/// <summary>
		/// Writes all 256 offsets as 4-byte little-endian values, including zeros.
		/// </summary>
		public unsafe void FillSegmentIndexOffsets()
		{
			int next = 0;
			int value = 0;
			foreach (Int32 offset in this.SegmentIndexOffsets)
			{
				fixed (byte* p = FixedPart.SegmentOffsets)
				{
					value = offset;
					p[next++] = (byte)(value & 0xff);
					value >>= 8;
					p[next++] = (byte)(value & 0xff);
					value >>= 8;
					p[next++] = (byte)(value & 0xff);
					value >>= 8;
					p[next++] = (byte)(value & 0xff);
				}
			}
		}

		/// <summary>
		/// Stops at the first zero offset. Array slots after it keep their earlier values, which
		/// are zeros on a fresh header.
		/// </summary>
		public unsafe void SegmentIndexOffsetsFromBytes()
		{
			int next = 0;
			int offset = 0;
			int editionInterval = 0;
			while (editionInterval < 256)
			{
				fixed (byte* p = FixedPart.SegmentOffsets)
				{
					offset = p[next++] + (p[next++] << 8) + (p[next++] << 16) + (p[next++] << 24);
				}
				if (offset == 0)
				{
					return;
				}
				this.SegmentIndexOffsets[editionInterval] = offset;
				editionInterval++;
			}
		}

		/// <summary>
		/// A null or empty hash leaves SignData unchanged. Otherwise all bytes are copied over the
		/// start of the buffer.
		/// </summary>
		internal unsafe void SetSignData(byte[] hashBytes)
		{
			if (hashBytes == null || hashBytes.Length == 0)
			{
				return;
			}

			fixed (byte* p = FixedPart.SignData)
			{
				System.Runtime.InteropServices.Marshal.Copy(hashBytes, 0, (IntPtr)p, hashBytes.Length);
			}
		}

		public unsafe byte[] GetFileId()
		{
			byte[] fileId = new byte[FileInfo.Constants.FileIdSize];
			fixed (byte* p = FixedPart.FileId)
			{
				System.Runtime.InteropServices.Marshal.Copy((IntPtr)p, fileId, 0, fileId.Length);
			}
			return fileId;
		}

		public unsafe byte[] GetImsi()
		{
			byte[] imsi = new byte[FileInfo.Constants.ImsiSize];
			fixed (byte* p = FixedPart.Imsi)
			{
				System.Runtime.InteropServices.Marshal.Copy((IntPtr)p, imsi, 0, imsi.Length);
			}
			return imsi;
		}

		/// <summary>
		/// Needs at least 16 bytes, and compares only hashBytes.Length bytes against the start of
		/// SignData.
		/// </summary>
		public unsafe bool CompareSign(byte[] hashBytes)
		{
			if (hashBytes == null || hashBytes.Length < 16)
			{
				return false;
			}
			fixed (byte* p = FixedPart.SignData)
			{
				for (int i = 0; i < hashBytes.Length; i++)
				{
					if (p[i] != hashBytes[i])
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Clears all three collections only when MessageIds is still set, so a second call does
		/// nothing. Afterwards, methods that use these collections throw NullReferenceException.
		/// </summary>
		public void Dispose()
		{
			if (MessageIds != null)
			{
				MessageIds = null;
				SegmentIndexOffsets = null;
				DataFileNames = null;
			}
		}

		/// <summary>
		/// Any dataFileName ending in "cu", in any case, uses the CU search. Every other name uses
		/// the DLF/SKZ search.
		/// </summary>
		public static string SearchDataFileName(string dataFileName, string fileName)
		{
			if (dataFileName.ToLower().EndsWith("cu"))
			{
				return SearchCuDataFileName(fileName);
			}
			return SearchDlfSkzDataFileName(fileName);
		}
		/// <summary>
		/// Strips the last extension and tries candidates in turn. For "x.ipf" it tries "x.skz",
		/// "x.dlf", "x" and then "x.dlf.skz", returning the first that exists, or fileName itself.
		/// A name with no '.' makes Remove(-1) throw.
		/// </summary>
		private static string SearchDlfSkzDataFileName(string fileName)
		{
			string srcFileName = fileName.Remove(fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase)) + ".skz";
			if (!File.Exists(srcFileName))
			{
				srcFileName = fileName.Remove(fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase)) + ".dlf";
				if (!File.Exists(srcFileName))
				{
					srcFileName = fileName.Remove(fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase));
				}
			}
			if (!File.Exists(srcFileName))
			{
				srcFileName = fileName.Remove(fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase)) + ".dlf.skz";
			}
			if (File.Exists(srcFileName))
			{
				return srcFileName;
			}

			return fileName;
		}

		/// <summary>
		/// For "x.ipf" it tries "x" and then "x.cu", falling back to fileName.
		/// </summary>
		private static string SearchCuDataFileName(string fileName)
		{
			string srcFileName = fileName.Remove(fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase));
			if (!File.Exists(srcFileName))
			{
				srcFileName = fileName.Remove(fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase)) + ".cu";
			}
			if (File.Exists(srcFileName))
			{
				return srcFileName;
			}
			return fileName;
		}

		/// <summary>
		/// Each non-empty array is copied whole into its fixed buffer. A null or empty array leaves
		/// its buffer unchanged.
		/// </summary>
		public unsafe void SetVerAndPlan(byte[] verBytes, byte[] planBytes)
		{
			if (verBytes != null && verBytes.Length != 0)
			{
				fixed (byte* p = FixedPart.versionNum)
				{
					System.Runtime.InteropServices.Marshal.Copy(verBytes, 0, (IntPtr)p, verBytes.Length);
				}
			}
			if (planBytes != null && planBytes.Length != 0)
			{
				fixed (byte* p = FixedPart.planAllocation)
				{
					System.Runtime.InteropServices.Marshal.Copy(planBytes, 0, (IntPtr)p, planBytes.Length);
				}
			}
		}

		public void GetV4PartInfo(ref StringBuilder stringBuilder)
		{
			stringBuilder.AppendLine("PacketIndexExtendLength: " + string.Format("{0}", this.PacketIndexExtendLength));
			stringBuilder.AppendLine("DataFileType: " + string.Format("{0}", this.DataFileType));
			stringBuilder.AppendLine("DataFileNum: " + string.Format("{0}", this.DataFileNum));
			// Names read by ReadV4PartFromBytes still carry their trailing '\0' characters here.
			foreach (string v in DataFileNames)
			{
				stringBuilder.AppendLine(v);
			}
		}
	}
}
