/*
 * Observable selected screen view model, cleared through Clear with a source object.
 */
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface IScreenSelectionService : INotifyPropertyChanged
    {
        IScreenViewModel? SelectedScreenViewModel { get; set; }

        void Clear(object? source);

    }
}
