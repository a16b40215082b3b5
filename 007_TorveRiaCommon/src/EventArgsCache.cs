using System.Collections.Specialized;
using System.ComponentModel;

namespace TorveRia.Common
{
    /// <summary>
    /// Static cache for frequently used EventArgs to reduce garbage collection pressure.
    /// These are shared instances that should never be modified.
    /// </summary>
    public static class EventArgsCache
    {
        /// <summary>
        /// Cached PropertyChangedEventArgs for "Count" property.
        /// Raised by ObservableCollection when items are added/removed.
        /// </summary>
        public static readonly PropertyChangedEventArgs CountPropertyChanged = 
            new("Count");
        
        /// <summary>
        /// Cached PropertyChangedEventArgs for indexer "Item[]".
        /// Raised by ObservableCollection when any item changes.
        /// </summary>
        public static readonly PropertyChangedEventArgs IndexerPropertyChanged = 
            new("Item[]");
        
        /// <summary>
        /// Cached NotifyCollectionChangedEventArgs for Reset action.
        /// Raised by ObservableCollection when the collection is cleared.
        /// </summary>
        public static readonly NotifyCollectionChangedEventArgs ResetCollectionChanged = 
            new(NotifyCollectionChangedAction.Reset);
    }
}
