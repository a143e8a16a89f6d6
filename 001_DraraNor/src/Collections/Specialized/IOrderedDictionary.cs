/*
 * Contract for a generic ordered dictionary that joins the non-generic ordered and dictionary
 * interfaces with IDictionary<TKey, TValue> and adds typed positional access.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DraraNor.Collections.Specialized
{
    public interface IOrderedDictionary<TKey, TValue> 
        : IOrderedDictionary, 
        ICollection, 
        IEnumerable, 
        IDictionary, 
        IDictionary<TKey, TValue>, 
        ICollection<KeyValuePair<TKey, TValue>>, 
        IEnumerable<KeyValuePair<TKey, TValue>> 
    {
        /// <summary>
        /// Hides the object-typed positional indexer of IOrderedDictionary so reads and writes by
        /// index use TValue.
        /// </summary>
        new TValue this[int index]
        {
          get;  
          set;  
        }
        int Add(TKey key, TValue value);
        void Insert(int index, TKey key, TValue value);
    }
}
