/*
 * Holds an owner element's child composition elements, setting each item's Parent to the owner on
 * insert and clearing it on removal. Every change runs under the shared Lock, which is also
 * registered with WPF binding so views can read the collection from other threads. Recursive
 * removal and clearing descend through each child's own Children collection.
 */
using TorveRia.Common.Interfaces;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace TorveRia.Common
{
    public class CompositionElementCollection 
        : ObservableCollection<ICompositionElement>
    {
        private readonly ICompositionElement _owner;

        public object Lock { get; } = new();

        public CompositionElementCollection(ICompositionElement owner)
        {
            _owner = owner;
            BindingOperations.EnableCollectionSynchronization(this, Lock);
        }

        protected override void InsertItem(int index, ICompositionElement item)
        {
            lock (Lock)
            {
                base.InsertItem(index, item);
                // Null items are allowed in the list; they just get no parent.
                if (item != null)
                { 
                    item.Parent = _owner;
                }
            }
        }

        public bool RemoveElementRecursively(ICompositionElement mask)
        {
            lock (Lock)
            {
                // Searches this level first, then descends depth-first, stopping at the first
                // match; only one occurrence is removed.
                if (Remove(mask))
                    return true;

                foreach (var child in this.Where(i => i != null))
                {
                    var result = child.Children.RemoveElementRecursively(mask);
                    if (result)
                        return true;
                }

                return false;
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (Lock)
            {
                var item = this[index];
                base.RemoveItem(index);
                if (item != null)
                    item.Parent = null;
            }
        }

        public void ClearRecursively()
        {
            lock (Lock)
            {
                // Iterates a copy so children are cleared bottom-up before this level's items go;
                // calling base.ClearItems skips the override's second pass over Parent.
                foreach (var item in this.Where(i => i != null).ToList())
                {
                    item.Children.ClearRecursively();
                    item.Parent = null;
                }
                base.ClearItems();
            }
        }

        protected override void ClearItems()
        {
            lock (Lock)
            {
                foreach (var item in this.Where(i => i != null))
                {
                    item.Parent = null;
                }

                base.ClearItems();
            }
        }
    }
}
