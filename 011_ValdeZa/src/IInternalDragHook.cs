/*
 * Declares a hook that handles drag-over and drop on a native panel handle.
 */
using System;

namespace ValdeZa
{
    public interface IInternalDragHook
    {
        bool? TryDragOver(IntPtr panel);
        bool TryDrop(IntPtr panel);
    }
}
