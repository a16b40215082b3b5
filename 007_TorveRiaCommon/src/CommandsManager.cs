using TorveRia.Common.Interfaces;
using TorveRia.Common.Roles;
using Prism.Mvvm;
using System;
using System.Collections.Generic;

namespace TorveRia.Common
{
    /// <summary>
    /// Holds the undo and redo history, groups commands into batches and tracks whether the
    /// project has changed since its last save.  Because this is a view model which is data bound
    /// to the UI there is no dependency on the FrameworkElement for this assembly.
    /// </summary>
    public class CommandsManager
        : BaseViewModel
    {
        // ---- Project-wide executed-command history -------------------------


        // The history is bounded (1-256, default 50) so a long-running session
        // doesn't retain every memento forever.  A step pushed past the limit
        // evicts, disposes and forgets the oldest.
        public const int MinHistorySteps = 1;
        public const int DefaultHistorySteps = 50;
        public const int MaxHistorySteps = 256;

        /// <summary>
        /// The redo stack is created with a limit of 0; its eviction behaviour is up to
        /// ObservableStack.
        /// </summary>
        public CommandsManager()
        {
            UndoStack = new ObservableStack<CommandItem>(DefaultHistorySteps);
            RedoStack = new ObservableStack<CommandItem>(0);
        }

        public ObservableStack<CommandItem> UndoStack { get; }
        public ObservableStack<CommandItem> RedoStack { get; }

        /// <summary>
        /// Clamps a requested history size into the supported 1–256 range.
        /// </summary>
        public static int ClampHistorySteps(int steps)
        {
            if (steps < MinHistorySteps) return MinHistorySteps;
            if (steps > MaxHistorySteps) return MaxHistorySteps;
            return steps;
        }

        /// <summary>
        /// Maximum executed steps held in memory (1–256, default 50).
        /// Changing this trims the oldest steps at once and recomputes dirty.
        /// </summary>
        public int HistoryLimit
        {
            get => UndoStack.Limit;
            set
            {
                int clamped = ClampHistorySteps(value);
                if (clamped == UndoStack.Limit) return;
                // SetLimit returns the steps it trimmed. Each one has to go through NoteEvicted
                // before it is disposed, or the save checkpoint may keep pointing at a step that
                // is gone.
                foreach (CommandItem evicted in UndoStack.SetLimit(clamped))
                {
                    NoteEvicted(evicted);
                    evicted.Dispose();
                }
                OnPropertyChanged(nameof(HistoryLimit));
                // A trim can make the saved state unreachable, so dirty is recomputed even when
                // nothing new was recorded.
                RefreshDirty();
            }
        }

        public bool IsBatchOpen => _batchDepth > 0;

        /// <summary>Number of steps currently recorded in the open batch.</summary>
        public int BatchCount => _batch.Count;

        private readonly List<CommandItem> _batch = new();

        private int      _batchDepth;
        private string   _batchName;
        private bool     _batchCancelled;

        /// <summary>
        /// Advances for every recorded command, including batched sub-steps and
        /// batch commands themselves.
        /// </summary>
        public long RecordStamp { get; private set; }

        /// <summary>
        /// Legacy record-only path: the mutation has already run, so this only
        /// registers it for undo.  Production callers should prefer
        /// <see cref="Execute(GlobalUndoRelayCommand, object)"/> so the GUI and
        /// command stay consistent.
        /// </summary>
        public void AddCommand(GlobalUndoRelayCommand command)
        {
            AddCommand(command, null);
        }

        public void AddCommand(GlobalUndoRelayCommand relayCommand, object parameter)
        {
            CommandItem item = new CommandItem(relayCommand, parameter);
            Push(item, relayCommand);
        }

        /// <summary>
        /// Default mutation path: run the command first, then record it, so the
        /// displayed undo text and the displayed parameters always describe the
        /// mutation that just happened.
        /// </summary>
        public void Execute(GlobalUndoRelayCommand relayCommand, object parameter)
        {
            // A command that RoleCommandPolicy rejects is neither run nor recorded.
            if (!RoleCommandPolicy.CanExecute(relayCommand)) return;

            var item = new CommandItem(relayCommand, parameter);
            // The command runs before it is pushed. If it throws, nothing is recorded; RetractTop
            // handles a failure that is caught after the push.
            item.Execute(); // mutation runs once, here

            Push(item, relayCommand);
        }

        // ---- Batching -------------------------------------------------------

        /// <summary>
        /// Opens a batch.  Calls nest: only the outermost EndBatch records one
        /// command, so one user gesture is one undo step.
        /// </summary>
        public void BeginBatch(string name)
        {
            // The post-increment means only the outermost call resets the name, the cancel flag
            // and the batch contents.
            if (_batchDepth++ > 0) return;
            _batchName = name;
            _batchCancelled = false;
            _batch.Clear();
        }

        /// <summary>
        /// Commits the open batch.  Only when this closes the outermost batch are
        /// the recorded sub-commands wrapped into one composite.
        /// </summary>
        public bool EndBatch()
        {
            if (_batchDepth == 0) return false;
            // Inner EndBatch calls only lower the depth and return false, so one gesture still
            // makes one undo step.
            if (--_batchDepth > 0) return false;

            // Snapshot the batch before recording it.
            var items = _batch.ToArray();
            _batch.Clear();
            bool cancelled = _batchCancelled;
            _batchCancelled = false;
            string name = _batchName;
            _batchName = null;

            if (cancelled || items.Length == 0)
            {
                // A cancelled or empty batch drops its items without undoing them. Dirty is
                // refreshed because the open batch may have been what made the project dirty.
                if (Array.Exists(items, ChangesProject)) _savedReachable = false;
                foreach (var item in items) item.Dispose();
                RefreshDirty();
                return false;
            }

            // A single recorded step is not wrapped.
            if (items.Length == 1)
            {
                // A batch with a single step is recorded as that step. If its command is not a
                // GlobalUndoRelayCommand, Push disposes it and returns false.
                return Push(items[0], items[0].Command as GlobalUndoRelayCommand);
            }

            var composite = new BatchedCommandsCommand(name, items);
            return Push(new CommandItem(composite, null), composite);
        }

        /// <summary>
        /// Records nothing from the open batch.  Steps that already reached the
        /// model stay as they are; they are not unexecuted here.
        /// </summary>
        public void CancelBatch()
        {
            if (_batchDepth == 0) return;
            _batchCancelled = true;
            EndBatch();
        }

        /// <summary>
        /// Returns whether the item ended up in history or the batch. When it returns false on the
        /// no-effect path, the item has already been disposed.
        /// </summary>
        private bool Push(CommandItem item, GlobalUndoRelayCommand relayCommand)
        {
            if (relayCommand == null || !relayCommand.HasEffect)
            {
                item.Dispose();
                return false;
            }

            // Commands recorded while an undo or redo step runs are not a new branch.
            if (_replayDepth > 0) return false;

            // The stamp advances for batched sub-steps too, even if they are later folded into one
            // composite.
            RecordStamp++;

            if (_batchDepth > 0)
            {
                // Coalesce a repeated continuous edit (a slider run) into the
                // most recent recorded step instead of stacking the same
                // property change over and over.
                AbsorbPrevious(relayCommand);
                _batch.Add(item);
                NoteChange();
                return true;
            }

            CommandItem evicted = UndoStack.Push(item);

            if (evicted != null)
            {
                // The oldest step fell off the history; release it.
                NoteEvicted(evicted);
                evicted.Dispose();
            }

            // Any new recorded step discards the redo branch.
            RedoStack.Clear();
            NoteChange();
            return true;
        }

        /// <summary>
        /// Only the newest batched step can be merged, and only if the incoming command accepts it
        /// through TryAbsorb. The replaced step is disposed.
        /// </summary>
        private void AbsorbPrevious(GlobalUndoRelayCommand relayCommand)
        {
            if (_batch.Count == 0) return;
            if (relayCommand is not IMergeableUndoCommand incoming) return;

            if (_batch[^1].Command is not GlobalUndoRelayCommand previous) return;
            if (!incoming.TryAbsorb(previous)) return;

            CommandItem dropped = _batch[^1];
            _batch.RemoveAt(_batch.Count - 1);
            dropped.Dispose();
        }

        /// <summary>
        /// Removes the given command from the top of the undo stack, e.g. when
        /// its apply threw.
        /// </summary>
        public bool RetractTop(IUndoCommand command)
        {
            if (command == null || IsBatchOpen || _replayDepth > 0) return false;
            // Index 0 is the newest undo step, so only the most recent command can be retracted.
            if (UndoStack.Count == 0 || !ReferenceEquals(UndoStack[0].Command, command)) return false;

            UndoStack.Pop().Dispose();
            NoteChange();
            return true;
        }

        public void Execute(GlobalUndoRelayCommand relayCommand)
        {
            Execute(relayCommand, null);
        }

        /// <summary>
        /// Advances on every undo/redo mutation.
        /// </summary>
        public long ReplayStamp { get; private set; }

        /// <summary>
        /// True while an undo or redo step is running.
        /// </summary>
        public bool IsReplaying => _replayDepth > 0;

        /// <summary>
        /// Depth of the running undo or redo step.
        /// </summary>
        private int _replayDepth;

        /// <summary>
        /// The replay depth keeps commands that run inside Execute from being recorded as a new
        /// branch. It is decreased in finally so an exception cannot leave recording switched off.
        /// </summary>
        public void Redo()
        {
            if (RedoStack.Count <= 0) return;

            CommandItem item = RedoStack.Pop();
            ReplayStamp++;

            _replayDepth++;
            try
            {
                item.Execute();
            }
            finally
            {
                _replayDepth--;
            }

            // A replayed step goes back onto the undo stack and can evict the oldest step, just
            // like a new one.
            CommandItem evicted = UndoStack.Push(item);
            if (evicted != null)
            {
                NoteEvicted(evicted);
                evicted.Dispose();
            }

            NoteChange();
        }

        /// <summary>
        /// If item.Undo throws, the item has already been popped and is not pushed to redo, so it
        /// drops out of history.
        /// </summary>
        public void Undo()
        {
            if (UndoStack.Count <= 0) return;

            CommandItem item = UndoStack.Pop();
            ReplayStamp++;

            _replayDepth++;
            try
            {
                item.Undo();
            }
            finally
            {
                _replayDepth--;
            }

            RedoStack.Push(item);
            NoteChange();
        }

        // ---- History view (newest first, navigable) -------------------------

        /// <summary>
        /// Current history as display entries, newest first: redoable steps,
        /// then executed steps (the newest marked as the present), then the
        /// original model state.
        /// </summary>
        public IReadOnlyList<UndoHistoryEntry> BuildHistory(string originalTitle)
        {
            var entries = new List<UndoHistoryEntry>(RedoStack.Count + UndoStack.Count + 1);

            // Redoable (already undone) steps — shown above the present.
            for (int i = RedoStack.Count - 1; i >= 0; i--)
            {
                // Redo index 0 is the next step to redo. Looping backwards puts the furthest redo
                // at the top of the list.
                entries.Add(new UndoHistoryEntry(RedoStack[i], TitleOf(RedoStack[i]), false, true));
            }

            for (int i = 0; i < UndoStack.Count; i++)
            {
                // Undo index 0 is the newest executed step, so it is marked as the present state.
                entries.Add(new UndoHistoryEntry(UndoStack[i], TitleOf(UndoStack[i]), i == 0, false));
            }

            // The original-state entry is the present only when nothing has been executed.
            entries.Add(new UndoHistoryEntry(null, originalTitle, UndoStack.Count == 0, false));
            return entries;
        }

        /// <summary>
        /// Navigates the model to the state right after <paramref name="target"/>
        /// ran, undoing or redoing as needed, or to the original model when
        /// <paramref name="target"/> is <see langword="null"/>.  Returns whether the history moved.
        /// </summary>
        public bool JumpTo(CommandItem target)
        {
            // No navigation happens while a batch is open, because undoing under a batch would mix
            // its steps into the history.
            if (IsBatchOpen) return false;

            if (target == null)
            {
                if (UndoStack.Count == 0) return false;
                while (UndoStack.Count > 0) Undo();
                return true;
            }

            int undoIndex = UndoStack.IndexOf(target);
            if (undoIndex >= 0)
            {
                // Undoes every newer step so that the target becomes the top. If the target is
                // already the top, nothing happens and the method returns false.
                for (int i = 0; i < undoIndex; i++) Undo();
                return undoIndex > 0;
            }

            int redoIndex = RedoStack.IndexOf(target);
            if (redoIndex >= 0)
            {
                // Redo index 0 comes out first, so redoIndex + 1 redos are needed to apply the
                // target itself.
                for (int i = 0; i <= redoIndex; i++) Redo();
                return true;
            }

            return false;
        }

        private static string TitleOf(CommandItem item)
        {
            var name = item.Name;
            // Unnamed steps are shown with a dash so the history entry is never blank.
            return string.IsNullOrWhiteSpace(name) ? "—" : name;
        }

        /// <summary>
        /// Drops the whole history (and the open batch, if any).  A project that
        /// was dirty stays dirty, since its save checkpoint can no longer be reached.
        /// </summary>
        public void Clear()
        {
            // Capture before wipe: a dirty project stays dirty across a wipe
            // until something is saved.
            bool wasDirty = IsDirty;

            _savedTop = null;
            // With the history gone, a clean project stays clean only while the tip is null. A
            // dirty project can never read clean again until a save.
            _savedReachable = !wasDirty;

            foreach (CommandItem item in UndoStack) item.Dispose();
            foreach (CommandItem item in RedoStack) item.Dispose();

            UndoStack.Clear();
            RedoStack.Clear();
            foreach (CommandItem item in _batch) item.Dispose();
            _batch.Clear();
            _batchDepth = 0;
            _batchCancelled = false;
            _batchName = null;

            RefreshDirty();
        }

        // ---- Dirty tracking --------------------------------------------------

        /// <summary>
        /// Advances whenever history is recorded, undone, redone, retracted or
        /// marked changed.
        /// </summary>
        public long ChangeStamp { get; private set; }

        /// <summary>
        /// Whether the project has diverged from its last save checkpoint.
        /// </summary>
        public bool IsDirty => _isDirty;
        private bool _isDirty;
        /// <summary>
        /// When false, the saved state cannot be matched against any history tip, and the project
        /// reads dirty whatever the tip is.
        /// </summary>
        private bool _savedReachable = true;
        private CommandItem _savedTop;

        public event EventHandler DirtyChanged;

        /// <summary>
        /// Captures the save checkpoint as whatever history tip the project has
        /// right now — before a save, so the save's own mutations don't count as changes.
        /// </summary>
        public object CaptureSavePoint()
        {
            return new SavePoint(CurrentTop);
        }

        /// <summary>
        /// Treats the current history tip as the last known disk state.
        /// </summary>
        public void MarkSaved()
        {
            MarkSavedCore(CurrentTop);
        }

        /// <summary>
        /// Remembers a checkpoint taken before a save and raises <see cref="ProjectSaved"/>.
        /// The project reads clean whenever the history returns to that checkpoint.
        /// </summary>
        public void MarkSaved(object savePoint)
        {
            if (savePoint is SavePoint point)
                MarkSavedCore(point.Top);
            else
                MarkSaved();
            ProjectSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised after a save checkpoint is recorded through <see cref="MarkSaved(object)"/>.
        /// </summary>
        public event EventHandler ProjectSaved;

        /// <summary>Forces the current document dirty by explicit request.</summary>
        public void MarkChanged()
        {
            _savedReachable = false;
            NoteChange();
        }

        private void MarkSavedCore(CommandItem top)
        {
            _savedTop = top;
            // A checkpoint that is no longer in either stack can never be returned to, so the
            // project stays dirty until the next save.
            _savedReachable = top == null || UndoStack.Contains(top) || RedoStack.Contains(top);
            RefreshDirty();
        }

        /// <summary>
        /// The newest undo step that changes the project; configuration-only
        /// steps are skipped.
        /// </summary>
        private CommandItem CurrentTop
        {
            get
            {
                foreach (CommandItem item in UndoStack)
                {
                    if (ChangesProject(item)) return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Commands other than GlobalUndoRelayCommand count as changes; only an explicit
        /// ChangesProject of false is skipped.
        /// </summary>
        private static bool ChangesProject(CommandItem item) =>
            item.Command is not GlobalUndoRelayCommand { ChangesProject: false };

        private bool ComputeDirty()
        {
            // No derivable history point, or an open batch holding a change.
            if (!_savedReachable || _batch.Exists(ChangesProject)) return true;
            // Dirty exactly when the model tip moved.
            return !ReferenceEquals(CurrentTop, _savedTop);
        }

        /// <summary>
        /// Called after an undo step leaves history for good.  If the saved
        /// state can no longer be recognized by the tip, it falls back to the
        /// diverged flag.  Configuration-only steps never touch the checkpoint.
        /// </summary>
        private void NoteEvicted(CommandItem evicted)
        {
            if (!ChangesProject(evicted)) return;
            // When the saved state was the empty history, evicting any project change means that
            // state can no longer be reached by undo.
            if (_savedTop == null)
            {
                _savedReachable = false;
                return;
            }
            if (ReferenceEquals(_savedTop, evicted))
            {
                // The saved step itself is gone. A null tip now stands for "before the oldest
                // retained step", which only an undo of everything can reach.
                _savedTop = null;
            }
        }

        private void NoteChange()
        {
            ChangeStamp++;
            RefreshDirty();
        }

        private void RefreshDirty()
        {
            var dirty = ComputeDirty();
            // Notifications fire only when the flag actually flips.
            if (dirty == _isDirty) return;
            _isDirty = dirty;
            OnPropertyChanged(nameof(IsDirty));
            DirtyChanged?.Invoke(this, EventArgs.Empty);
        }

        // The history tip recorded as a save checkpoint.
        private sealed class SavePoint
        {
            public SavePoint(CommandItem top)
            {
                Top = top;
            }

            public CommandItem Top { get; }
        }

        // ---- Batching plumbing ------------------------------------------------

        /// <summary>
        /// One committed batch: undo unexecutes its items in reverse order, redo
        /// re-executes them in order.  Disposing it disposes its items.
        /// </summary>
        private sealed class BatchedCommandsCommand : GlobalUndoRelayCommand
        {
            private readonly CommandItem[] _items;
            private bool _disposed;

            public BatchedCommandsCommand(string name, CommandItem[] items)
            {
                _items = items;
                CommandName = string.IsNullOrEmpty(name) ? "batch" : name;
            }

            public override string CommandName { get; set; }

            /// <summary>
            /// A batch cannot run again after it is disposed, since its items have been disposed.
            /// </summary>
            public override bool CanExecute(object parameter) =>
                !_disposed && _items.Length > 0;

            public override bool HasEffect => _items.Length > 0;

            /// <summary>
            /// A batch changes the project when any of its steps does.
            /// </summary>
            public override bool ChangesProject => Array.Exists(_items, CommandsManager.ChangesProject);

            protected override void ExecuteOverride(object parameter)
            {
                ThrowIfDisposed();
                for (int i = 0; i < _items.Length; i++)
                {
                    _items[i].Execute();
                }
            }

            protected override void UnExecuteOverride(object parameter)
            {
                ThrowIfDisposed();
                // Undo runs in reverse, so later steps are reversed before the earlier steps they
                // depend on.
                for (int i = _items.Length - 1; i >= 0; i--)
                {
                    _items[i].Undo();
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (_disposed) return;
                if (disposing)
                {
                    foreach (var item in _items)
                    {
                        item.Dispose();
                    }
                }
                _disposed = true;
                base.Dispose(disposing);
            }
        }
    }
}
