namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Operations that change what the TorveRia window shows: layout panels, the workspace mode,
    /// the selection, the open document, and the per view tool state.
    /// </summary>
    public interface IUiActions
    {
        /// <summary>
        /// Snapshot of the layout, the workspace mode, the selection pane nodes, the open document and
        /// the current tools.
        /// </summary>
        object State();

        /// <summary>
        /// Shows, hides or pins one panel. <paramref name="windowState"/> "normal" or "maximized" applies
        /// only to a docked panel that is already visible. The position and size fields apply to a
        /// floating panel and override the rectangle it is drawn in.
        /// </summary>
        object SetPanel(string panel, bool visible, bool activate, bool? floating, double? left, double? top, double? width, double? height);

        /// <summary>
        /// Switches the workspace tab.
        /// </summary>
        object SetWorkspaceMode(string mode);

        /// <summary>
        /// Saves, opens, overwrites or resets the window layout preset.
        /// </summary>
        object Layout(string action, string name);

        /// <summary>
        /// Shows a dialog window: "export" asks for what to export as OBJ, "device_manager" opens the
        /// Device Manager.
        /// </summary>
        object OpenWindow(string window);

        /// <summary>
        /// Replaces the selection with exactly the given objects and brings the Selection panel up.
        /// "2d" selects mapping elements (empty ids clears), "3d" selects scene objects, "effect"
        /// selects layer effects of the layer given as "layerId/effectId" and scrolls it into view.
        /// </summary>
        object Select(string kind, string[] ids, bool append);

        /// <summary>
        /// Opens a composition for editing in the workspace.
        /// </summary>
        object OpenComposition(int compositionId);

        /// <summary>
        /// Activates tools per view; null or empty leaves a view unchanged.
        /// </summary>
        object SetTool(string mappingMode, string mappingTool, string sceneTool);
    }
}
