using System;

namespace DraraNor
{
	/// <summary>
	/// Bundles a buffer with an offset. Allows prepending of padding in front of the buffer in same array.
	/// Used for transports that need to prefix messages, such as the relay.
	/// </summary>
	public class PaddedBuffer
	{
		/// <summary>
		/// Example: segment offset 10, count 100, padding 4 gives Offset 14, Count 96, PaddedCount
		/// 100.
		/// </summary>
		public int frontPadding;

		protected ArraySegment<byte> buffer;

		public virtual int Offset { get { return buffer.Offset+frontPadding; } }
		public virtual int Count { get { return buffer.Count-frontPadding; } }

		public virtual int PaddedCount { get { return buffer.Count; } }
		public virtual int UnpaddedOffset { get { return buffer.Offset; } }

		public virtual byte[] Array { get { return buffer.Array; } }  

		public PaddedBuffer(ArraySegment<byte> buffer, int frontPadding)
		{
			this.buffer = buffer;
			this.frontPadding = frontPadding;
		}
	}
}
