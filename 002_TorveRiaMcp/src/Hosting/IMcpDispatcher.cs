using System;

namespace TorveRia.Mcp.Hosting
{
    /// <summary>
    /// Marshals actions onto the WPF UI thread. The HTTP host provides the implementation; the action
    /// layer only sees this interface.
    /// </summary>
    public interface IMcpDispatcher
    {
        /// <summary>
        /// Blocks the calling thread until the function has run on the UI thread.
        /// </summary>
        T Invoke<T>(Func<T> action);

        /// <summary>
        /// Same as the generic overload, for work that returns nothing.
        /// </summary>
        void Invoke(Action action);

        /// <summary>
        /// Runs an action on the UI thread while holding the engine's read locks, so it may walk the live
        /// mapping objects and their children. Use only for work that reads those collections and does
        /// not write to them.
        /// </summary>
        T InvokeMapping<T>(Func<T> action);
    }
}
