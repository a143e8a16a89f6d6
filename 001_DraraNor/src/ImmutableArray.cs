/*
 * Read-only wrappers: ImmutableArray keeps a reference to the given array without copying and
 * exposes only an indexer and enumeration, while ImmutableArraySegment stores an offset and count
 * that are not checked against the array.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace DraraNor
{
	public struct ImmutableArray<T> : IEnumerable
	{
		private readonly T[] array;

		public ImmutableArray(T[] array)
		{
			this.array = array;
		}

		public T this[int i]
		{
			get
			{
				return array[i];
			}
		}

		public IEnumerator GetEnumerator()
		{
			return array.GetEnumerator();
		}
	}

	public struct ImmutableArraySegment<T>
	{
		public readonly ImmutableArray<T> Array;
		public readonly int Offset;
		public readonly int Count;
		
		public ImmutableArraySegment(T[] array, int offset, int count)
		{
			this.Array = new ImmutableArray<T>(array);
			this.Offset = offset;
			this.Count = count;
		}
	}
}
