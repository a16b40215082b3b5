/*
 * Defines a keyed, named, savable property entry that reports changes and can be disposed.
 */
using TorveRia.Common.Interfaces;
using System.ComponentModel;

namespace TorveRia.Common.PropertyValues;

public interface IPropertyEntry: ISaveLoadArchive, INotifyPropertyChanged, IDisposable, INamedObject
{
    string Key { get; set; }
    
    /// <summary>
    /// The default lookup matches only this entry's own key and returns null otherwise.
    /// </summary>
    IPropertyEntry? Find(string key) => Key == key ? this : null;
    
    void CopyTo(IPropertyEntry tgt);
}
