/*
 * Tracks the selected screen source and which part of it is selected: none, source or target. It
 * also has a geometry-changed event and a NotifyGeometryChanged call.
 */
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface IScreenSourceSelectionService : INotifyPropertyChanged
    {
        IScreenSource? SelectedScreenSource { get; set; }
        ScreenSourceSelectionMode SelectedPart { get; set; }
        void Clear(object? src);

        event System.Action? SelectedSourceGeometryChanged;

        void NotifyGeometryChanged();
    }
}
