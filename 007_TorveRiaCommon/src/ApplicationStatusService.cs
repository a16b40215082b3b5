/*
 * Exposes a bindable application status, starting at Stopped, and the UTC moment this service
 * instance was created.
 */
using TorveRia.Common.Interfaces;
using Prism.Mvvm;
using System;

namespace TorveRia.Common
{
    public sealed class ApplicationStatusService 
        : BindableBase
        , IApplicationStatusService
    {
        private ApplicationStatus _status = ApplicationStatus.Stopped;
        private readonly DateTime _startTime = DateTime.UtcNow;

        public ApplicationStatus Status
        {
            get => _status;
            // SetProperty raises change notification only when the new value differs.
            set => SetProperty(ref _status, value);
        }

        public DateTime ApplicationStartTime => _startTime;
    }
}
