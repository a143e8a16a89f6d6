/*
 * Collects byte segments in order without copying them and keeps their summed length, so they can
 * later be copied into one array.
 */
using System;
using System.Collections.Generic;

namespace DraraNor
{
	public class BufferView
	{
		private long length;

		public void Add(ArraySegment<byte> entry)
		{
			length += entry.Count;
			data.Add(entry);
		}

		public void Add(byte[] bytes)
		{
			data.Add(new ArraySegment<byte>(bytes));
			length += bytes.Length;
		}
		
		private List<ArraySegment<byte>> data = new List<ArraySegment<byte>>();

		public long Length { get { return length; } }

		public long CopyToArray(ArraySegment<byte> output)
		{
			return CopyToArray(output.Array, output.Offset, output.Count);
		}

		/// <summary>
		/// count -1 means all, and it is clamped to Length; segments are copied from their start in
		/// order until count is met. Example: segments of 3 and 5 bytes with count 4 copy 3 then 1
		/// and return 4.
		/// </summary>
		public long CopyToArray(byte[] output, long offset = 0, long count = -1)
		{
			if (count == -1) count = Length;
			count = Math.Min(count, Length);
			long remaining = count;
			long copied = 0;
			for (int i = 0; i < data.Count; i++)
			{
				ArraySegment<byte> segment = data[i];
				long toCopy = Math.Min(segment.Count, remaining);
				Array.Copy(segment.Array, segment.Offset, output, offset + copied, toCopy);
				remaining -= toCopy;
				copied += toCopy;
				if (remaining <= 0) break;
			}
			offset += copied;
			return copied;
		}
	}
}
