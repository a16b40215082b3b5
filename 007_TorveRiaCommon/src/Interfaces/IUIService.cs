/*
 * Holds a captured UI context and two helpers that run an action through it when needed, one in
 * the Invoke style and one in the BeginInvoke style.
 */
using System;
using System.Threading;

namespace TorveRia.Common.Interfaces
{
    public interface IUIService
    {
        /// <summary>
        /// Captured UI-thread SynchronizationContext.
        /// </summary>
        SynchronizationContext? UiContext { get; }

        void InvokeIfNeeded(Action action);

        void BeginInvokeIfNeeded(Action action);
    }
}
