using System.Collections;
using System.Collections.Generic;

namespace WN_Common
{
    /// <summary>
    /// A list whose changes take a lock; enumeration walks a copy, so another thread may change
    /// the list meanwhile.
    /// </summary>
    public class ThreadSafeList<T> : IEnumerable<T>
    {
        private List<T> items = new List<T>();

        public void Add(T item)
        {
            lock (items)
                items.Add(item);
        }

        public bool Remove(T item)
        {
            lock (items)
                return items.Remove(item);
        }

        public void Clear()
        {
            lock (items)
                items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (items)
                return new List<T>(items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
