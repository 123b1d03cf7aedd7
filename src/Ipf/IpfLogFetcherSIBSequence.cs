/*
 * Handles only first-segment packets read with no version shift. It resets segment state, copies
 * 28 bytes from packet byte 7 into sibBytes at byte 222, and copies the whole packet into data at
 * beginIndex, returning its length. Any other choice returns 0.
 */
using System;

namespace DorveTia.IO.Ipf
{
	public class IpfLogFetcherSIBSequence
	{
		private byte[] sibBytes = new byte[IpfLogFetcher.SibCacheSize];
		private	int offset;
		private	int segCount;
		private	int segNum;
		public IpfLogFetcherSIBSequence() {
		}
		
		/// <summary>
		/// The bit fields are read relative to positionInBlock plus the 12-byte header, but the
		/// 28-byte copy starts at byte 7 of positionInBlock with no header added.
		/// </summary>
		public int Read(byte[] blockCache, int positionInBlock, byte[] data, int beginIndex, short packetLength) {
			int payloadChoice = IpfLogFetcher.GetLogBitValue(blockCache, positionInBlock, 43, 4);
			if (payloadChoice == IpfLogFetcher.PayloadChoiceFirstSegment) {
				offset = 222;
				segNum = 1;
				segCount = IpfLogFetcher.GetLogBitValue(blockCache, positionInBlock, 52, 4);
				const int srcOffset = 7;
				const int length = 28;
				Buffer.BlockCopy(blockCache, positionInBlock + srcOffset, sibBytes, offset, length);
				Buffer.BlockCopy(blockCache, positionInBlock, data, beginIndex, packetLength);
				return packetLength;
			}
			return 0;
		}
	}
}
