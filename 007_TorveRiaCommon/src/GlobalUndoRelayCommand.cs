/*
 * Base class for commands whose Execute and UnExecute first check a disposed flag and then call
 * the abstract overrides that subclasses supply. Dispose only sets that flag; after it, both entry
 * points throw ObjectDisposedException. Subclasses raise CanExecuteChanged through
 * OnCanExecuteChanged.
 */
using TorveRia.Common.Interfaces;

namespace TorveRia.Common
{
    public abstract class GlobalUndoRelayCommand : IUndoCommand
    {
        bool _disposed;
        public abstract bool CanExecute(object? parameter);

        protected abstract void ExecuteOverride(object? parameter);
        protected abstract void UnExecuteOverride(object? parameter);

        /// <summary>
        /// The parameter defaults to null, so it can be called with no argument.
        /// </summary>
        public void Execute(object? parameter = null)
        {
            ThrowIfDisposed();
            ExecuteOverride(parameter);
        }
        public virtual bool HasEffect => true;
        public virtual bool ChangesProject => true;
        public abstract string CommandName { get; set; }

        public void UnExecute(object? parameter = null)
        {
            ThrowIfDisposed();
            UnExecuteOverride(parameter);
        }

        public event EventHandler? CanExecuteChanged;

        protected void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

#pragma warning disable CA1816
        /// <summary>
        /// Repeated calls return at the first check. The finalizer calls this with disposing false,
        /// so an override must not touch other managed objects in that case.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~GlobalUndoRelayCommand()
        {
            Dispose(false);
        }
#pragma warning restore CA1816

        protected void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
