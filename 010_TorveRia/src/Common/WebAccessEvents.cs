using System;

namespace TorveRia.Common;

/// <summary>
/// Raised when the set of issued tokens or of open sessions changes, so the
/// admin page can refresh without polling the database.
///
/// Raised by the store rather than by the caller, so every change is seen
/// however it was made.
/// </summary>
public static class WebAccessEvents
{
    public static event EventHandler Changed;

    internal static void RaiseChanged()
    {
        // Handlers get a null sender. Any exception from a handler is swallowed, and handlers
        // after a throwing one are not called.
        try { Changed?.Invoke(null, System.EventArgs.Empty); }
        catch
        {
            // A subscriber mid-dispose must not break token handling.
        }
    }
}
