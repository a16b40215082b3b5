/*
 * Tracks the selected group and item with change notification. Clear takes the object that
 * requests it.
 */
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface IGroupFixturesSelectionService : INotifyPropertyChanged
    {
        IGroupFixture? SelectedGroup { get; set; }
        IGroupFixtureItem? SelectedItem { get; set; }
        bool HasSelection { get; }
        void Clear(object? source);
    }
}
