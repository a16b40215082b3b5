/*
 * Exposes a settable application status and its start time, with change notification.
 */
using System.ComponentModel;
using TorveRia.Common.Enums;

namespace TorveRia.Common.Interfaces;

public interface IApplicationStatusService : INotifyPropertyChanged
{
    ApplicationStatus Status { get; set; }
	DateTime ApplicationStartTime { get; }
}
