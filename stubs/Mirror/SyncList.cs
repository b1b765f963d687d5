// Mirror replacement (see README): a list the server owns. In one process every reader sees the
// server's list, so it is a plain list that tells of each change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_CLEAR, OP_INSERT, OP_REMOVEAT, OP_SET }

        readonly List<T> items = new List<T>();

        /// <summary>Raised after each change with the operation, the index, the old and the new item.</summary>
        public Action<Operation, int, T, T> Callback;

        public int Count => items.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => items[index];
            set
            {
                T old = items[index];
                items[index] = value;
                Callback?.Invoke(Operation.OP_SET, index, old, value);
            }
        }

        public void Add(T item)
        {
            items.Add(item);
            Callback?.Invoke(Operation.OP_ADD, items.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T item in range) Add(item);
        }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            Callback?.Invoke(Operation.OP_INSERT, index, default, item);
        }

        public void RemoveAt(int index)
        {
            T old = items[index];
            items.RemoveAt(index);
            Callback?.Invoke(Operation.OP_REMOVEAT, index, old, default);
        }

        public bool Remove(T item)
        {
            int i = items.IndexOf(item);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }

        public void Clear()
        {
            items.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, 0, default, default);
        }

        public int IndexOf(T item) => items.IndexOf(item);
        public bool Contains(T item) => items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
