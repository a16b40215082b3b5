/*
 * Observable, disposable view model over an output screen, with header, width, height and close.
 */
using System;
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface IScreenViewModel : INotifyPropertyChanged, IDisposable
    {
        IOutScreen Screen { get; }
        string Header { get; set; }
        int Width { get; set; }
        int Height { get; set; }

        void Close();
    }
}
