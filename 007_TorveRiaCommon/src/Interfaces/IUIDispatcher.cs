namespace TorveRia.Common.Interfaces;

public interface IUIDispatcher
{
    void Invoke(Action action);
    void BeginInvoke(Action action);
    bool CheckAccess();

    /// <summary>
    /// Drain pending UI messages.
    /// </summary>
    void PumpMessages();

    /// <summary>
    /// Invoke with explicit priority. Default ignores priority.
    /// </summary>
    void Invoke(Action action, UiInvokePriority priority) => Invoke(action);
}
