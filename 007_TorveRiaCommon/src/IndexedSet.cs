/*
 * Keeps a HashSet and a List in step. The set decides membership and supplies Count, while the
 * list holds insertion order for indexing, enumeration and copying. Each mutation goes through the
 * set first, so a duplicate Add or Insert changes neither store, and Remove touches the list only
 * when the set held the item.
 */
using System.Collections;

namespace TorveRia.Common
{
    /// <summary>
    /// Индексированное множество: O(1) add/contains по хеш-таблице и порядок добавления через список.
    /// При <see cref="Remove"/> порядок оставшихся элементов сохраняется.
    /// </summary>
    public class IndexedSet<T>: ICollection<T>
    {
        readonly List<T> list = [];
        readonly HashSet<T> set = [];

        public int Count //O(1)
        {
            get => set.Count;
        }

        public bool IsReadOnly
        {
            get => false;
        }

        public void Add(T item) //O(1)
        {
            if (set.Add(item))
                list.Add(item);
        }

        /// <summary>
        /// A duplicate item is ignored before the list is reached, so in that case the index is
        /// never checked.
        /// </summary>
        public void Insert(int index, T item)
        {
            if (set.Add(item))
                list.Insert(index, item);
        }

        /// <summary>
        /// This is O(n) because List.Remove scans for the item after the constant-time hash
        /// removal.
        /// </summary>
        public bool Remove(T item) //O(n)
        {

            if (set.Remove(item))
                return list.Remove(item);

            return false;
        }

        public int IndexOf(T item)
        {
            return list.IndexOf(item);
        }

        public bool Contains(T item) //O(1)
        {
            return set.Contains(item);
        }

        public void Clear()
        {
            set.Clear();
            list.Clear();
        }

        public void CopyTo(T[] array, int arrayIndex) //O(n)
        {
            list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() //O(1)
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// The getter checks the range itself instead of leaving it to the list, and it throws with
        /// a localized message.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= list.Count) throw new ArgumentOutOfRangeException(nameof(index), "Индекс находится вне диапазона.");
                return list[index];
            }
        }
    }
}
