using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace TorveRia.Common
{
    /// <summary>
    /// Observable collection with range operations that raise one change notification per call
    /// instead of one per item.
    /// </summary>
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        public ObservableRangeCollection()
        {
        }

        public ObservableRangeCollection(List<T> list) : base(list)
        {
        }

        /// <summary>Raised by derived collections before their items are cleared.</summary>
        protected virtual void OnClearing(EventArgs e)
        {
        }

        public void AddRange(IEnumerable<T> collection) => InsertRange(Count, collection);

        /// <summary>Inserts the items at <paramref name="index"/> and raises one Add notification.</summary>
        public void InsertRange(int index, IEnumerable<T> collection)
        {
            ArgumentNullException.ThrowIfNull(collection);
            CheckReentrancy();
            var items = collection.ToList();
            if (items.Count == 0) return;
            for (int i = 0; i < items.Count; i++)
                Items.Insert(index + i, items[i]);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, index));
        }

        /// <summary>Removes the items that are present and raises one Reset notification.</summary>
        public void RemoveRange(IEnumerable<T> collection)
        {
            ArgumentNullException.ThrowIfNull(collection);
            CheckReentrancy();
            bool removed = false;
            foreach (T item in collection.ToList())
                removed |= Items.Remove(item);
            if (!removed) return;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
