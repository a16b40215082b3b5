/*
 * Role and password control for a project. Has checks the current role's capabilities.
 * TrySwitchRole attempts a switch with an optional password and reports the outcome. Blocked
 * actions go through NotifyBlocked and ActionBlocked. ApplyLoadedState and ExportPasswords carry
 * the role state in and out of a project.
 */
using System;
using System.Collections.Generic;
using TorveRia.Common.Roles;

namespace TorveRia.Common.Interfaces
{
    public interface IProjectRoleService
    {
        ProjectRole CurrentRole { get; }

        bool Has(ProjectCapability capability);

        bool HasPassword(ProjectRole role);

        bool IsPasswordRequired(ProjectRole target);

        bool TrySwitchRole(ProjectRole target, string? password);

        void SetPassword(ProjectRole role, string? password);

        event EventHandler CurrentRoleChanged;

        event EventHandler StateChangedByUser;

        event EventHandler<ProjectCapability> ActionBlocked;

        void NotifyBlocked(ProjectCapability missing);

        void ResetForNewProject();

        void ApplyLoadedState(ProjectRole current, IEnumerable<RolePasswordRecord>? passwords);

        IReadOnlyList<RolePasswordRecord> ExportPasswords();
    }
}
