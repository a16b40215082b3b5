/*
 * Observable collection of fixture groups, persisted through ISaveLoadArchive, with clearing and
 * creation of a group under an optional header.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface IGroupFixturesManager : INotifyPropertyChanged, ISaveLoadArchive
    {
        void Clear();
        ObservableCollection<IGroupFixture> Groups { get; }

        IGroupFixture CreateGroup(string? header = null);
    }
}
