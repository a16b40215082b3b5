/*
 * Disposable, observable holder of a WriteableBitmap preview.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace TorveRia.Common.Interfaces
{
    public interface IPreviewImage : IDisposable, INotifyPropertyChanged
    {
        WriteableBitmap ImageData { get; }
    }
}
