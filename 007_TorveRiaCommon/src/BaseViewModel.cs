/*
 * Adds to Prism's BindableBase a switch that silences property change notifications raised through
 * OnPropertyChanged.
 */
using Prism.Mvvm;
using System.ComponentModel;

namespace TorveRia.Common
{
    public class BaseViewModel : BindableBase
    {
        private bool _suppressNotification;
        [Browsable(false)]
        public bool SuppressNotification
        {
            get => _suppressNotification;
            set
            {
                _suppressNotification = value;
            }
        }

        [Browsable(false)]
        public virtual void OnPropertyChanged(string propertyName = "")
        {
            // While suppressed, the change is dropped, not queued; clearing the flag later does
            // not replay it.
            if (SuppressNotification == false)
            {
                RaisePropertyChanged(propertyName);
            }
        }
    }
}
