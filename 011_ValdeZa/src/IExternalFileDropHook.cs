namespace ValdeZa;

/// <summary>
/// Optional callback to refine external (desktop) file drop cursors on one <see cref="RenderView"/> host.
/// </summary>
public interface IExternalFileDropHook
{
    /// <summary>
    /// Return <c>true</c> if this hook handled the drag-over on the current window handle; otherwise
    /// the viewport applies its default external-drop cursor policy.
    /// </summary>
    bool TryDragOver(string[] files);

    /// <summary>
    /// Restore resting-state cursor when the pointer leaves for a window that does not belong to this surface.
    /// </summary>
    void DragLeave();

    /// <summary>
    /// Return <c>true</c> if this hook handled the drop on the current window handle; otherwise the
    /// viewport applies its default external-drop / navigation policy.
    /// </summary>
    bool TryDrop(string[] files);
}
