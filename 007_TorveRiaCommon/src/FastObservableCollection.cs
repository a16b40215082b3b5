using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

namespace TorveRia.Common
{
    /// <summary>
    /// Observable collection that ignores duplicate items and raises its collection
    /// change notifications on each handler's own dispatcher.
    /// </summary>
    public class FastObservableCollection<T> : ObservableRangeCollection<T>
    {
        /// <summary>
        /// Mirrors the list's contents for O(1) duplicate checks. Every path that changes the list
        /// has to update this set as well, or Add will reject or accept the wrong items.
        /// </summary>
        private readonly HashSet<T> _hashSet;
        private readonly object _locker;

        public event EventHandler<EventArgs>? Clearing;

        public FastObservableCollection() : base()
        {
            // The default constructor uses an empty set and a lock object of its own.
            _hashSet = [];
            _locker = new object();
        }

        /// <summary>
        /// The input is enumerated twice, once for the list and once for the set. Duplicates in it
        /// end up in the list but only once in the set.
        /// </summary>
        public FastObservableCollection(IEnumerable<T>? collection)
            : base(collection != null ? new List<T>(collection) : new List<T>())
        {
            _hashSet = collection != null
                ? [.. collection]
                : [];
            _locker = new object();
        }

        protected override void OnClearing(EventArgs e)
        {
            Clearing?.Invoke(this, e);
        }

        /// <summary>
        /// This hides the base event, and the override of OnCollectionChanged below raises only
        /// this one. Subscribers on the base event are not notified.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler? CollectionChanged;

        protected override void ClearItems()
        {
            lock (_locker)
            {
                // Clearing an empty collection raises neither Clearing nor Reset.
                if (Count == 0)
                    return;

                // Clearing fires before the items are removed, so handlers can still read the old
                // contents.
                OnClearing(EventArgs.Empty);

                CheckReentrancy();
                base.ClearItems();
                _hashSet.Clear();
                // A single Reset is raised, together with the Count and Item[] notifications,
                // instead of one event per item.
                OnEssentialPropertiesChanged();
                OnCollectionReset();
            }
        }

        public new void Add(T item)
        {
            lock (_locker)
            {
                // A duplicate is ignored without any error.
                if (_hashSet.Add(item))
                {
                    base.Add(item);
                }
            }
        }
        
        /// <summary>
        /// Adds a collection of items to the end of the collection. The items are added in two steps:
        /// first, each item is checked for duplicates and new items are added to a local list;
        /// then, all valid new items are added to the collection at once. Optimized for bulk operations.
        /// </summary>
        /// <param name="collection">The collection of items to be added.</param>
        public void AddRange(IEnumerable<T> collection)
        {
            lock (_locker)
            {
                // First step: Check for duplicates and collect the new items
                var newItem = new List<T>();
                foreach (var item in collection)
                {
                    // Duplicates inside the incoming sequence are also filtered, because each item
                    // is added to the set before the next one is checked.
                    if (_hashSet.Add(item))
                        newItem.Add(item);
                }

                // Second step: Add all valid items to the collection
                if (newItem.Count > 0)
                {
                    // The new items go in with one bulk insert at the end.
                    base.InsertRange(Count, newItem);
                }
            }
        }

        /// <inheritdoc/>
        public new bool Remove(T item)
        {
            lock (_locker)
            {
                if (_hashSet.Remove(item))
                {
                    // The item leaves the set first. If it cannot be found in the list, the set
                    // and the list no longer agree.
                    int index = IndexOf(item); // We also need the index to update the Observable Collection
                    if (index >= 0)
                    {
                        this.RemoveAt(index);
                        return true;
                    }

                }
                return false;
            }

        }
        
        /// <summary>
        /// Removes items from the collection based on the provided enumerable.
        /// First step: Iterate Incrementally and remove items from the hash set.
        /// Second step: Remove valid items from the collection.
        /// </summary>
        /// <param name="collection">The items to be removed from the collection.</param>
        public void RemoveRange(IEnumerable<T> collection)
        {
            lock (_locker)
            {
                var validItems = new List<T>();

                // First step: Iterate Incrementally - Remove items from the hash set
                foreach (var item in collection)
                {
                    if (_hashSet.Remove(item))
                    {
                        validItems.Add(item);
                    }
                }

                // Second step: Remove valid items from the collection
                if (validItems.Count > 0)
                {
                    // Only items that were in the set are passed on for removal, so unknown items
                    // are ignored.
                    base.RemoveRange(validItems);
                }
            }
        }

        /// <inheritdoc/>
        public void Insert(int index, T item)
        {
            lock (_locker)
            {
                if (_hashSet.Add(item))
                {
                    base.Insert(index, item);
                }
            }

        }

        /// <summary>
        /// Inserts multiple items into the collection at the specified index. The insertion occurs in two steps:
        /// first, duplicates are checked and filtered, and then all valid items are inserted in bulk.
        /// </summary>
        /// <param name="index">The index at which to insert the items. Must be within the bounds of the collection.</param>
        /// <param name="collection">The collection of items to be inserted. Duplicates will be ignored.</param>
        public void InsertRange(int index, IEnumerable<T> collection)
        {
            lock (_locker)
            {
                // First step: Check for duplicates and collect the new items
                var newItem = new List<T>();
                foreach (var item in collection)
                {
                    // Items are marked in the set before the insert. If the index is out of range
                    // and the insert throws, the set holds items the list does not.
                    if (_hashSet.Add(item))
                        newItem.Add(item);
                }

                // Second step: Add all valid items to the collection
                if (newItem.Count > 0)
                {
                    base.InsertRange(index, newItem);
                }
            }


        }

        public void Clear()
        {
            lock (_locker)
            {
                ClearItems();
            }
        }

        public void Replace(T oldItem, T newItem)
        {
            lock (_locker)
            {
                var index = IndexOf(oldItem);
                // IndexOf is checked before the set, so an item that is not in the list leaves the
                // set as it was.
                if (index >= 0 && _hashSet.Remove(oldItem))
                {
                    if (_hashSet.Add(newItem))
                    {
                        base.SetItem(index, newItem);
                    }
                    else
                    {
                        // If the new item is already present, the old slot is removed instead, so
                        // the item never appears twice.
                        RemoveAt(index);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void ReplaceRange(IEnumerable<T> collection)
        {
            lock (_locker)
            {

                // The result follows the set's enumeration order, not the input order, and
                // duplicates in the input collapse.
                _hashSet.Clear();
                _hashSet.UnionWith(collection);

                // Uses base members so that ClearItems here does not raise Clearing.
                base.ClearItems();
                base.AddRange(_hashSet);
            }
        }

        /// <inheritdoc/>
        protected override void RemoveItem(int index)
        {
            lock (_locker)
            {
                _hashSet.Remove(this[index]);
                base.RemoveItem(index);
            }
        }

        /// <inheritdoc/>
        protected override void SetItem(int index, T item)
        {
            lock (_locker)
            {
                _hashSet.Remove(this[index]);
                if (_hashSet.Add(item))
                {
                    base.SetItem(index, item);
                }
                else
                {
                    // If the new item is already present, the old slot is removed instead, so
                    // the item never appears twice.
                    RemoveAt(index);
                }
            }
        }

        #region Infrastructure Overrides

        /// <inheritdoc/>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            using (BlockReentrancy())
            {
                var collectionChanged = CollectionChanged;
                if (collectionChanged == null)
                    return;

                foreach (NotifyCollectionChangedEventHandler nh in collectionChanged.GetInvocationList())
                {
                    bool invokeOnCollectionThread = true;

                    // A handler owned by a DispatcherObject on another thread is posted to its own
                    // dispatcher at DataBind priority. All other handlers run at once on the
                    // calling thread.
                    if (nh.Target is DispatcherObject dispatcherObject && !dispatcherObject.CheckAccess())
                    {
                        invokeOnCollectionThread = false;
                        // A posted handler runs after BlockReentrancy has ended, and it may run
                        // after further changes have been made to the collection.
                        dispatcherObject.Dispatcher.BeginInvoke(
                            DispatcherPriority.DataBind, nh, this, new object[] { e });
                    }

                    if (invokeOnCollectionThread)
                        nh.Invoke(this, e);
                }
            }
        }

        private void OnEssentialPropertiesChanged()
        {
            OnPropertyChanged(EventArgsCache.CountPropertyChanged);
            OnPropertyChanged(EventArgsCache.IndexerPropertyChanged);
        }

        private void OnCollectionReset()
        {
            OnCollectionChanged(EventArgsCache.ResetCollectionChanged);
        }

        /// <summary>
        /// Returns a thread-safe snapshot of the collection's items as an array.
        /// Use this when you need to enumerate items without holding the lock for an extended period.
        /// </summary>
        public T[] GetSnapshot()
        {
            // Copying under the lock means the array matches one point in time, as far as writers
            // also take the lock.
            lock (_locker)
            {
                var count = Count;
                if (count == 0)
                    return Array.Empty<T>();
                
                var items = new T[count];
                CopyTo(items, 0);
                return items;
            }
        }

        /// <summary>
        /// Returns the index of the first element matched by the predicate,
        /// or -1 if there is no match.
        /// </summary>
        public int FindIndex(Predicate<T> match)
        {
            // This does not take the lock, so a concurrent write can change Count or shift indexes
            // while the search runs.
            if (match == null)
                throw new ArgumentNullException(nameof(match));
            
            for (int i = 0; i < Count; i++)
            {
                if (match(this[i]))
                {
                    return i;
                }
            }
            
            return -1;
        }

        #endregion
    }
}
