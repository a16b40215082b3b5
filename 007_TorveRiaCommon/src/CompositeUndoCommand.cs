using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Common
{
    /// <summary>
    /// Executes a series of undo commands as one undoable unit.
    /// <para>
    /// Undo unexecutes its children in reverse order; redo re-executes them;
    /// every child is disposed when the composite is.
    /// </para>
    /// </summary>
    public sealed class CompositeUndoCommand : GlobalUndoRelayCommand
    {
        /// <summary>
        /// A copy of the input is taken once, so later changes to the caller's sequence do not
        /// reach the composite.
        /// </summary>
        private readonly List<GlobalUndoRelayCommand> _children;

        private bool _disposed;

        /// <param name="name">The composite's display name (Edit ▸ Undo <name>).</param>
        /// <param name="children">The child command mementoes.</param>
        /// <exception cref="ArgumentNullException"><paramref name="children"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException"><paramref name="children"/> contains <see langword="null"/>.</exception>
        public CompositeUndoCommand(string name, IEnumerable<GlobalUndoRelayCommand> children)
        {
            if (children == null)
            {
                throw new ArgumentNullException(nameof(children));
            }

            _children = children.ToList();

            // Null children are rejected at construction so that Execute, UnExecute and Dispose
            // need no null checks.
            if (_children.Any(child => child == null))
            {
                throw new ArgumentException("Composite cannot contain null children.", nameof(children));
            }

            // Only a null name falls back to "composite". An empty string is kept as it is, unlike
            // BatchedCommandsCommand.
            CommandName = name ?? "composite";
        }

        /// <summary>Receives the composite's display name.</summary>
        public override string CommandName { get; set; }

        /// <summary>
        /// A transaction is executable only while it is live, has at least one
        /// child, and every child is individually executable.
        /// </summary>
        public override bool CanExecute(object parameter) =>
            !_disposed &&
            _children.Count > 0 &&
            _children.All(c => c.CanExecute(parameter));

        /// <summary>
        /// Executes children in recorded order.
        /// </summary>
        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();

            // The same parameter goes to every child. If a child throws, the earlier children stay
            // executed.
            for (int i = 0; i < _children.Count; i++)
            {
                _children[i].Execute(parameter);
            }
        }

        /// <summary>
        /// Undo side: reverses the children in reverse order, matching normal
        /// stack unwinding sequence.
        /// </summary>
        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();

            // Reverse order lets each child undo against the state that the children after it have
            // already unwound.
            for (int i = _children.Count - 1; i >= 0; i--)
            {
                _children[i].UnExecute(parameter);
            }
        }

        /// <summary>
        /// Disposes every child when the composite is disposed.
        /// </summary>
        /// <param name="disposing">
        /// <see langword="true"/> when invoked from explicit dispose,
        /// <see langword="false"/> from the finalizer.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The guard makes Dispose idempotent, so the children are never disposed twice.
            if (_disposed) return;

            if (disposing)
            {
                // Children are disposed exactly once, here.
                foreach (var child in _children)
                {
                    child.Dispose();
                }

                // Children are cleared after disposal, so the composite no longer holds disposed
                // commands.
                _children.Clear();
            }

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
