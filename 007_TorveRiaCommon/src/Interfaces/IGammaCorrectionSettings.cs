/*
 * A single gamma correction switch that raises PropertyChanged when it is set.
 */
using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    public interface IGammaCorrectionSettings : INotifyPropertyChanged
    {
        bool Enabled { get; set; }
    }
}
