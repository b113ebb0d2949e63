using System.Collections;
using System.Collections.Generic;

namespace PokerGameServer
{
    /// <summary>
    /// A list the game loop changes while other threads read it: every member locks, and
    /// enumeration runs over a snapshot taken under the lock.
    /// </summary>
    public class ConcurrentList<T> : IEnumerable<T>
    {
        private readonly List<T> _list;

        public ConcurrentList()
        {
            _list = new List<T>();
        }

        public ConcurrentList(IEnumerable<T> items)
        {
            _list = new List<T>(items);
        }

        public int Count
        {
            get { lock (_list) return _list.Count; }
        }

        public T this[int index]
        {
            get { lock (_list) return _list[index]; }
        }

        public void Add(T item)
        {
            lock (_list) _list.Add(item);
        }

        public void Clear()
        {
            lock (_list) _list.Clear();
        }

        public bool Contains(T item)
        {
            lock (_list) return _list.Contains(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (_list) snapshot = _list.ToArray();
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
