using System;
using System.Windows.Input;

namespace TorveRia.Common.Roles
{
    /// <summary>
    /// Gates a registered <see cref="ICommand"/> on a <see cref="ProjectCapability"/>.
    /// <c>CanExecute</c> requires both the capability and the inner command's own
    /// <c>CanExecute</c>, so disallowed work is disabled via binding; <c>Execute</c> checks the
    /// capability again for programmatic calls.
    /// </summary>
    public sealed class RoleGatedCommand : ICommand
    {
        private readonly ICommand _inner;
        private readonly ProjectCapability _capability;

        public RoleGatedCommand(ICommand inner, ProjectCapability capability)
        {
            _inner = inner;
            _capability = capability;
            // Both subscriptions are made here and never removed. This wrapper stays referenced by
            // the inner command and by the role service for as long as those live.
            _inner.CanExecuteChanged += (_, e) => RaiseCanExecuteChanged(e);
            // Rolwijzigingen → re-evaluatie, ook als het geneste commando nooit "changed" signaleert.
            ProjectRoles.Service.CurrentRoleChanged += (_, _) => RaiseCanExecuteChanged(EventArgs.Empty);
        }
        /// <summary>
        /// Inner changes and role changes both go through ProjectRoles.RaiseOnUi with this wrapper
        /// as sender.
        /// </summary>
        private void RaiseCanExecuteChanged(EventArgs e)
            => ProjectRoles.RaiseOnUi(() => CanExecuteChanged?.Invoke(this, e));

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The capability is checked first. When it is missing, the inner CanExecute is never
        /// called.
        /// </summary>
        public bool CanExecute(object parameter) => ProjectRoles.Has(_capability) && _inner.CanExecute(parameter);

        public void Execute(object parameter)
        {
            // This repeats the capability check because code can call Execute without asking
            // CanExecute first. The inner CanExecute is not re-checked here.
            if (!ProjectRoles.CheckOrNotify(_capability)) return;
            _inner.Execute(parameter);
        }
    }
}
