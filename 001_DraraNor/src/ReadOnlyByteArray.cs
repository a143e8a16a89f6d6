/*
 * Wraps a byte list read-only and compares by content, so instances holding equal bytes match as
 * dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraNor
{
    // A read only byte array that can be used as a key in a dictionary
    public class ReadOnlyByteArray : System.Collections.ObjectModel.ReadOnlyCollection<byte>
    {
        public ReadOnlyByteArray(IList<byte> list) : base(list)
        {
        }


        public override bool Equals(object obj)
        {
            // Only exact ReadOnlyByteArray instances compare by content.
            if (obj?.GetType() == typeof(ReadOnlyByteArray))
            {
                ReadOnlyByteArray other = (ReadOnlyByteArray)obj;
                return this.SequenceEqual(other);
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            int hc = 0;

            unchecked
            {
                // For bytes {1, 2}: (0*31)^1 = 1, then (1*31)^2 = 29.
                foreach (var item in this)
                    hc = (hc * 31) ^ item;
            }

            return hc;
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
