using System.Security.Cryptography;
using System.Text;
using TorveRia.Common.Interfaces;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Roles
{
    /// <summary>Capabilities per role: Engineer edits everything, Admin
    /// additionally manages roles; every other role may only edit effects.</summary>
    public static class ProjectRoleCapabilities
    {
        public static ProjectCapability For(ProjectRole role)
        {
            switch (role)
            {
                case ProjectRole.Engineer:
                    return ProjectCapability.EditEffects | ProjectCapability.EditScene | ProjectCapability.EditPatch | ProjectCapability.EditMapping;
                case ProjectRole.Admin:
                    return ProjectCapability.EditEffects | ProjectCapability.EditScene | ProjectCapability.EditPatch | ProjectCapability.EditMapping
                         | ProjectCapability.ManageRoles;
                default:
                    return ProjectCapability.EditEffects;
            }
        }
    }
    /// <summary>What the .sp5 persists per role that has a password: the hash is
    /// scrambling against shoulder-surfing, not security.</summary>
    public sealed class RolePasswordRecord
    {
        public ProjectRole Role { get; init; }

        public string SaltBase64 { get; init; } = string.Empty;

        public string HashBase64 { get; init; } = string.Empty;
    }

    [DoNotPrune]
    [DoNotObfuscateType]
    [DoNotObfuscate]
    public sealed class ProjectRoleService : IProjectRoleService
    {
        private readonly object _sync = new object();

        private readonly Dictionary<ProjectRole, RolePasswordRecord> _passwords = new Dictionary<ProjectRole, RolePasswordRecord>();

        private ProjectRole _currentRole = ProjectRole.Admin;

        public ProjectRole CurrentRole => _currentRole;

        public event EventHandler CurrentRoleChanged;

        // A user action changed project state (a role switch, or a password setting
        // applied on this machine). Distinct from CurrentRoleChanged, which also
        // fires for a role restored from a file or reset for a new project - those
        // must not light the project dirty.
        public event EventHandler StateChangedByUser;

        public event EventHandler<ProjectCapability> ActionBlocked;


        public bool Has(ProjectCapability capability)
        {
            // Masks with several flags need all of them, not just any one.
            return (ProjectRoleCapabilities.For(_currentRole) & capability) == capability;
        }

        public bool HasPassword(ProjectRole role)
        {
            lock (_sync)
                return _passwords.ContainsKey(role);
        }

        public bool IsPasswordRequired(ProjectRole target)
        {
            // This relies on the enum order ranking roles. Moving to an equal or lower role never
            // asks for a password, even when one is set.
            return target > _currentRole && HasPassword(target);
        }

        public bool TrySwitchRole(ProjectRole target, string password)
        {
            // Switching to the current role succeeds without raising any event.
            if (target == _currentRole)
                return true;

            // A missing password is hashed as an empty string, so it fails unless a record was
            // made from one. SetPassword never makes such a record.
            if (IsPasswordRequired(target) && !VerifyPassword(target, password))
                return false;

            // The downgrade flag is taken before the assignment because it compares against the
            // old role.
            bool downgrade = target < _currentRole;

            _currentRole = target;

            // A downgrade drops the privileged commands - the UI history lists would
            // otherwise still offer, and let the user re-run, them.
            if (downgrade)
                GlobalCommands.CommandsManager.Clear();

            RaiseCurrentRoleChanged();
            RaiseStateChangedByUser();
            return true;
        }

        public void SetPassword(ProjectRole role, string password)
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(password))
                {
                    // Clearing a password that does not exist returns early, so no user-change
                    // event fires and the project is not marked dirty.
                    if (!_passwords.Remove(role))
                        return;
                }
                else
                {
                    // A fresh 16-byte salt on every set means the same password stores a different
                    // hash each time.
                    byte[] salt = RandomNumberGenerator.GetBytes(16);
                    _passwords[role] = new RolePasswordRecord
                    {
                        Role = role,
                        SaltBase64 = Convert.ToBase64String(salt),
                        HashBase64 = Convert.ToBase64String(ComputeHash(salt, password))
                    };
                }
            }

            RaiseStateChangedByUser();
        }

        public void NotifyBlocked(ProjectCapability missing)
        {
            // The blocked notification goes through RaiseOnUi like the other events, so a gate
            // check made off the UI thread still lands on the UI thread.
            ProjectRoles.RaiseOnUi(delegate { ActionBlocked?.Invoke(this, missing); });
        }

        /// <summary>A fresh or closed project starts back at Admin with no
        /// passwords; never raises CurrentRoleChanged when the role was already
        /// Admin, so it cannot light the dirty flag.</summary>
        public void ResetForNewProject()
        {
            // The passwords are cleared even when the role stays Admin, so the early return below
            // still leaves an empty set.
            lock (_sync)
                _passwords.Clear();

            if (_currentRole == ProjectRole.Admin)
                return;

            _currentRole = ProjectRole.Admin;
            RaiseCurrentRoleChanged();
        }

        public void ApplyLoadedState(ProjectRole current, IEnumerable<RolePasswordRecord> passwords)
        {
            lock (_sync)
            {
                _passwords.Clear();

                foreach (RolePasswordRecord record in passwords)
                {
                    // Records with an empty salt or hash are skipped, so the loaded role has no
                    // password. A later record for the same role replaces an earlier one.
                    if (record == null || string.IsNullOrEmpty(record.SaltBase64) || string.IsNullOrEmpty(record.HashBase64))
                        continue;
                    _passwords[record.Role] = record;
                }
            }

            if (_currentRole == current)
                return;

            _currentRole = current;
            // A loaded role fires only CurrentRoleChanged and not StateChangedByUser, so opening a
            // file does not mark it dirty.
            RaiseCurrentRoleChanged();
        }

        private void RaiseCurrentRoleChanged()
        {
            ProjectRoles.RaiseOnUi(delegate { CurrentRoleChanged?.Invoke(this, EventArgs.Empty); });
        }

        private void RaiseStateChangedByUser()
        {
            ProjectRoles.RaiseOnUi(delegate { StateChangedByUser?.Invoke(this, EventArgs.Empty); });
        }


        public IReadOnlyList<RolePasswordRecord> ExportPasswords()
        {
            lock (_sync)
                return _passwords.Values.ToList();
        }

        private bool VerifyPassword(ProjectRole role, string password)
        {
            RolePasswordRecord record;
            lock (_sync)
            {
                if (!_passwords.TryGetValue(role, out record))
                    // No hash on file - there is nothing to check the attempt
                    // against, so the switch is not blocked.
                    return true;
            }

            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(record.SaltBase64);
                expected = Convert.FromBase64String(record.HashBase64);
            }
            catch (FormatException)
            {
                // A record with malformed Base64 fails verification, so the switch is refused
                // rather than allowed.
                return false;
            }

            // FixedTimeEquals also returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(ComputeHash(salt, password ?? string.Empty), expected);
        }

        private static byte[] ComputeHash(byte[] salt, string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            // The hash is SHA-256 over salt followed by UTF-8 password, as a single pass. The same
            // layout must be kept for existing files to verify.
            byte[] buffer = new byte[salt.Length + passwordBytes.Length];
            salt.CopyTo(buffer, 0);
            passwordBytes.CopyTo(buffer, salt.Length);

            return SHA256.HashData(buffer);
        }
    }

    [DoNotPrune]
    [DoNotObfuscate]
    public static class ProjectRoles
    {
        public static IProjectRoleService Service { get; } = new ProjectRoleService();

        private static IUIDispatcher _uiDispatcher;

        public static void AttachUiDispatcher(IUIDispatcher dispatcher)
        {
            // The field is read once into a local in RaiseOnUi, so swapping dispatchers while that
            // call runs cannot lead to a null dereference.
            _uiDispatcher = dispatcher;
        }

        // Role-change and blocked-notify events are UI-facing side effects, so a
        // call from another thread marshals to the UI thread; with no UI
        // dispatcher attached, or already on the UI thread, they fire inline.
        internal static void RaiseOnUi(Action raise)
        {
            IUIDispatcher dispatcher = _uiDispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
                raise();
            else
                dispatcher.BeginInvoke(raise);
        }

        public static bool Has(ProjectCapability capability)
        {
            return Service.Has(capability);
        }

        /// <summary>Gate check for a user action: true = proceed; false = the action
        /// is blocked - ActionBlocked fired, so the UI can announce it.</summary>
        public static bool CheckOrNotify(ProjectCapability capability)
        {
            if (Service.Has(capability))
                return true;

            Service.NotifyBlocked(capability);
            return false;
        }
    }
}
