using TorveRia.Common.Events;
using TorveRia.Common.Interfaces;
using Prism.Events;

namespace TorveRia.Services;

/// <summary>
/// The current project cell with its loading guard: BeginLoad announces that the old project goes
/// (ProjectUnloadingEvent), EndLoad publishes ProjectLoadedEvent with the new one.
/// </summary>
public sealed class CurrentLsProjectService : ICurrentLsProjectService
{
    private readonly IEventAggregator _events;
    private volatile bool _isLoading;

    public CurrentLsProjectService(IEventAggregator events)
    {
        _events = events;
    }

    public ILSProject? CurrentProject { get; set; }

    public bool IsLoading => _isLoading;

    public void BeginLoad(ILSProject project)
    {
        _isLoading = true;
        _events.GetEvent<ProjectUnloadingEvent>().Publish();
        CurrentProject = project;
    }

    public void EndLoad()
    {
        _isLoading = false;
        if (CurrentProject != null)
            _events.GetEvent<ProjectLoadedEvent>().Publish(CurrentProject);
    }

    public void AbortLoad() => _isLoading = false;
}
