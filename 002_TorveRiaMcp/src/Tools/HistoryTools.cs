/*
 * Drives the program's undo and redo history, which is shared with the user, through three MCP
 * tools. The listing is read-tier, while undo and redo are gated at the content tier; each
 * delegates to IHistoryActions from the Prism container. The steps_from_current value from the
 * listing is meant to be used as the step count for Undo or Redo.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>The program's undo/redo history — what TorveRia's Undo/Redo does.</summary>
[McpServerToolType]
public sealed class HistoryTools
{
    private static IHistoryActions Actions => ContainerLocator.Container.Resolve<IHistoryActions>();

    [McpServerTool(Name = "history_list")]
    [Description("Lists the undo history around the current state, newest first: steps_from_current (> 0 — that many history_undo calls back, < 0 — history_redo forward, 0 — now), title, current, undone. Also undo_available / redo_available and unsaved_changes. The history is shared with the user: a step may be their action, not yours — read the titles before undoing.")]
    public object List([Description("How many rows to return (default 30, max 300).")] int limit = 30)
    {
        TierGate.Read();
        // limit is a plain int with a default of 30; capping it at 300 is left to the action.
        return Actions.List(limit);
    }

    [McpServerTool(Name = "history_undo")]
    [Description("Undoes the last step(s) of the program history — the same as Ctrl+Z. Every MCP edit made through the undo history (patch, devices, scene, layers, field size) is one step; a batch call is one step too. Returns the titles of the undone steps. View settings, playback, program settings, triggers and the fixture library are NOT history steps and are not undone.")]
    public object Undo([Description("How many steps to undo (1..50, default 1).")] int steps = 1)
    {
        TierGate.Content();
        // Example: a row listed with steps_from_current 2 is reached with Undo(2), which returns
        // both undone titles.
        return Actions.Undo(steps);
    }

    [McpServerTool(Name = "history_redo")]
    [Description("Redoes the step(s) undone last — the same as Ctrl+Y. Any new edit after an undo clears the redo list. Returns the titles of the redone steps.")]
    public object Redo([Description("How many steps to redo (1..50, default 1).")] int steps = 1)
    {
        TierGate.Content();
        // A row listed with steps_from_current -2 is reached with Redo(2); any new edit after an
        // undo empties this list.
        return Actions.Redo(steps);
    }
}
