/*
 * Hands out fixed-size slices of one shared array. A semaphore counts free slices: GetFreeBuffer
 * takes a slot and marks the next unused PoolBuffer with Aquire, and Free marks it unused and
 * returns the slot. Dispose takes both locks, closes the semaphore and sets it to null, after
 * which Aquire and Free return without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DraraNor
{
	public class PoolBuffer : PaddedBuffer
	{
		public bool isUsed;
		
		// Because paddedBuffers will expose their underlying buffer rather then the padded offset or padded length.
		// We have to override some properties in order to ensure future paddedBufer works.
		
		public override int Offset { get { if(!isUsed) throw new Exception("Attempting to access unused buffer"); return buffer.Offset+frontPadding; } }
		/// <summary>
		/// These getters throw unless the buffer is acquired, so a buffer used after Free fails at
		/// once instead of reaching a slice another caller may hold.
		/// </summary>
		public override int Count { get { if(!isUsed) throw new Exception("Attempting to access unused buffer"); return buffer.Count-frontPadding; } }
		public override int PaddedCount { get { if(!isUsed) throw new Exception("Attempting to access unused buffer"); return buffer.Count; } }
		public override int UnpaddedOffset { get { if(!isUsed) throw new Exception("Attempting to access unused buffer"); return buffer.Offset; } }
		public override byte[] Array { get { if(!isUsed) throw new Exception("Attempting to access unused buffer"); return buffer.Array; } }
		private BufferPool pool;

		public PoolBuffer(BufferPool pool, ArraySegment<byte> buffer, int frontPadding):base(buffer, frontPadding)
		{
			this.pool = pool;
			isUsed = false;
		}

		/// <summary>
		/// Does not wait on the semaphore; GetFreeBuffer has already taken the slot before calling
		/// it.
		/// </summary>
		public void Aquire() // Marks a free buffer as used. Throws an exception if not free... Indicates a bug.
		{
			lock(pool.disposeLock) // don't modify buffers right as we're disposing
			{		
				if(pool.usedBufferLock==null) return;
				
				if(isUsed) throw new Exception("Attempting to aquire a buffer that is already in use");
				
				pool.usedBufferCount++;
				isUsed = true;
			}
		}
		
		public void Free() // Marks a used buffer as free
		{
			lock(pool.disposeLock) // don't modify buffers right as we're disposing
			{		
				if(pool.usedBufferLock==null) return;
				
				if(!isUsed) throw new Exception("Attempting to free unused buffer");
				pool.usedBufferCount--;
				isUsed = false;
				// Releases the slot taken by GetFreeBuffer; a second Free throws above before
				// reaching this, so the count stays balanced.
				pool.usedBufferLock.Release();
			}
		}
		
	}
		
	public sealed class BufferPool : IDisposable
	{
		private byte[] backingBuffer;
		private List<PoolBuffer> buffers;
		public int totalBuffers { get {return buffers.Count; } }
		private readonly int bufferSize;
		private readonly int frontPadding;
		private int lastReturnedBufferIndex = -1;
		public Semaphore usedBufferLock;
		public int usedBufferCount = 0;
		public object disposeLock = new object();
		private readonly object bufferLock = new object();

		/// <summary>
		/// Example: 4 buffers of 1024 bytes give a 4096-byte array with slices at 0, 1024, 2048 and
		/// 3072; with frontPadding 4 each exposes Count 1020.
		/// </summary>
		public BufferPool(int numBuffers, int bufferSize, int frontPadding = 0)
		{
			this.buffers = new List<PoolBuffer>(numBuffers);
			this.usedBufferLock = new Semaphore(numBuffers, numBuffers);
			this.bufferSize = bufferSize;
			this.frontPadding = frontPadding;
			this.backingBuffer = new byte[numBuffers * bufferSize];
			for (int i = 0; i < numBuffers; i++)
			{
				AddBuffer(this.backingBuffer, i * bufferSize, bufferSize, frontPadding);
			}
		}

		private PoolBuffer AddBuffer(byte[] backingBuffer, int offset, int length, int frontPadding = 0)
		{
			ArraySegment<byte> buffer = new ArraySegment<byte>(backingBuffer, offset, length);
			PoolBuffer buff = new PoolBuffer(this, buffer, frontPadding);
			this.buffers.Add(buff);
			return buff;
		}

		public PoolBuffer GetFreeBuffer()
		{
			lock (bufferLock)
			{		
				// Waits at most 1000 ms; Free takes only disposeLock, so it can release a slot
				// while this call holds bufferLock.
				if (!usedBufferLock.WaitOne(1000))
					throw new Exception("Gave up waiting for a free buffer. Something is wrong.");

				PoolBuffer buffer = null;
				// Round-robin scan from just after the last handed-out index: with 3 buffers and
				// last index 2, it checks 0, 1, then 2.
				for (int i = 0; i < buffers.Count; i++)
				{
					lastReturnedBufferIndex++;
					if (lastReturnedBufferIndex == buffers.Count) lastReturnedBufferIndex = 0;
					if (!buffers[lastReturnedBufferIndex].isUsed)
					{
						buffer = buffers[lastReturnedBufferIndex];
						buffer.Aquire(); // Marks a buffer as used
						return buffer;
					}
				}

				// Gives the slot back so the semaphore still matches the number of unused buffers.
				usedBufferLock.Release();
				throw new Exception("Free buffer could not be found");
			}
		}

		public void Dispose()
		{
			lock (bufferLock)
			{
				// Same order as GetFreeBuffer, which holds bufferLock and then takes disposeLock
				// inside Aquire, so the two cannot wait on each other.
				lock(disposeLock) // we actually use both of them
				{
					usedBufferLock.Close();
					usedBufferLock = null;
					backingBuffer = null;
					buffers.Clear();
					buffers = null;
				}
			}
		}
	}
}
