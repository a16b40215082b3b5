using System;

namespace TorveRia.Common;

/// <summary>
/// An undoable scalar property edit. The supplied writer applies a value;
/// execute writes the new value, undo writes the old one. The caller supplies
/// the edit's display name.
/// </summary>
public sealed class ValueChangeCommand : GlobalUndoRelayCommand
{
    private readonly Action<object> _write;
    private readonly object _oldValue;
    private readonly object _newValue;
    private bool _disposed;

    public ValueChangeCommand(Action<object> write, object oldValue,
                              object newValue, string name)
    {
        _write = write ?? throw new ArgumentNullException(nameof(write));
        _oldValue = oldValue;
        _newValue = newValue;
        // A null or empty name falls back to a generic label so the history never shows a blank
        // title.
        CommandName = string.IsNullOrEmpty(name) ? "change value" : name;
    }

    /// <summary>
    /// Once disposed, the command refuses to run, which also blocks redo.
    /// </summary>
    public override bool CanExecute(object parameter) => !_disposed;

    /// <summary>
    /// Object.Equals compares values, so boxed equal values such as 1 and 1 report no effect.
    /// </summary>
    public override bool HasEffect => !Equals(_oldValue, _newValue);

    protected override void ExecuteOverride(object parameter) => _write(_newValue);

    protected override void UnExecuteOverride(object parameter) => _write(_oldValue);

    public override string CommandName { get; set; }

    protected override void Dispose(bool disposing)
    {
        // This guard keeps base disposal from running twice.
        if (_disposed) return;
        _disposed = true;
        base.Dispose(disposing);
    }
}
