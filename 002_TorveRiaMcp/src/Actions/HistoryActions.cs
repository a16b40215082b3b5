using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Host undo/redo over MCP — the agent's edits land as real history entries, so the operator
    /// can take any of them back, and the agent can take its own back. All of it goes through the
    /// same global CommandsManager the UI's undo uses.
    /// </summary>
    public sealed class HistoryActions : IHistoryActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly IUIDispatcher _ui;

        public HistoryActions(IMcpDispatcher dispatcher, IUIDispatcher ui) { _dispatcher = dispatcher; _ui = ui; }

        /// <summary>Stack depths, dirty flag and a window of the built history around the
        /// current entry.</summary>
        public object List(int limit)
        {
            return _dispatcher.Invoke(() =>
            {
                var cm = GlobalCommands.CommandsManager;
                int lim = HistoryRules.ClampListed(limit);
                // The built history includes a leading "initial state" entry, so entries.Count can
                // be one more than the two stacks together.
                var entries = cm.BuildHistory("initial state");
                int current = 0;
                for (int i = 0; i < entries.Count; i++) if (entries[i].IsCurrent) { current = i; break; }
                // The window puts the current entry about a third from its start, and is clamped
                // so it never runs past either end. Example: 50 entries, current 40, limit 30
                // gives from = min(30, 20) = 20.
                int from = System.Math.Max(0, System.Math.Min(current - lim / 3, entries.Count - lim));
                var window = entries.Skip(from).Take(lim)
                                    .Select((e, i) => new
                                    {
                                        steps_from_current = from + i - current,
                                        title = e.Title,
                                        current = e.IsCurrent,
                                        undone = e.IsUndone
                                    }).ToList();
                return new
                {
                    undo_available = cm.UndoStack.Count,
                    redo_available = cm.RedoStack.Count,
                    unsaved_changes = cm.IsDirty,
                    history_count = entries.Count,
                    truncated = entries.Count > window.Count,
                    history_window = window
                };
            });
        }

        /// <summary>Undo commands off the top of the stack. Refused while a batch is open (a drag
        /// or another open batch).</summary>
        public object Undo(int steps) => Walk(steps, undo: true);

        /// <summary>Redo previously undone commands.</summary>
        public object Redo(int steps) => Walk(steps, undo: false);

        private object Walk(int steps, bool undo)
        {
            return _dispatcher.Invoke(() =>
            {
                HistoryRules.ValidateSteps(steps);
                var cm = GlobalCommands.CommandsManager;
                // Moving history while a batch is open would undo under the open batch, so the
                // walk is refused until it closes.
                if (cm.IsBatchOpen)
                    throw new McpToolException("An edit is in progress in the program (a drag or an open batch): the history cannot be moved now. Try again in a moment.");
                var stack = undo ? cm.UndoStack : cm.RedoStack;
                if (stack.Count == 0)
                    throw new McpToolException(undo ? "Nothing to undo." : "Nothing to redo.");
                // Titles of what this walk performs, top of the stack first.
                var performed = new List<string>();
                // The loop stops early when the stack empties, so asking for more steps than exist
                // is not an error; steps_performed reports how many ran.
                for (int i = 0; i < steps && stack.Count > 0; i++)
                {
                    // The title is read before the step because Undo or Redo moves that entry to
                    // the other stack.
                    string label = stack[0].Name;
                    performed.Add(string.IsNullOrWhiteSpace(label) ? "—" : label);
                    if (undo) cm.Undo(); else cm.Redo();
                }
                // Scene redraw is scheduled rather than done inline.
                McpSceneRefresh.Schedule(_ui);
                // Asks WPF to re-evaluate CanExecute so the UI's undo and redo buttons reflect the
                // new stack depths.
                CommandManager.InvalidateRequerySuggested();
                return new
                {
                    action = undo ? "undo" : "redo",
                    titles = performed,
                    steps_performed = performed.Count,
                    undo_depth = cm.UndoStack.Count,
                    redo_depth = cm.RedoStack.Count,
                    is_dirty = cm.IsDirty
                };
            });
        }
    }
}
