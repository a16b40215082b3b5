/*
 * An observable, settable IsSelected flag.
 */
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface ISelectable : INotifyPropertyChanged
    {
        bool IsSelected { get; set; }
    }
}
