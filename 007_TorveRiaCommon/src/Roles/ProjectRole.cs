using System;

namespace TorveRia.Common.Roles
{
    /// <summary>
    /// The roles of a project, ranked from least to most privileged: the service compares them
    /// with &lt; and &gt; (moving up may ask for a password, moving down never does).
    /// </summary>
    public enum ProjectRole
    {
        Operator,
        Engineer,
        Admin
    }

    /// <summary>What a role may change in the project; a role's capabilities are OR-ed flags.</summary>
    [Flags]
    public enum ProjectCapability
    {
        None = 0,
        EditScene = 1,
        EditMapping = 2,
        EditPatch = 4,
        EditEffects = 8,
        ManageRoles = 16
    }

    /// <summary>
    /// A command that names the capability it needs; null needs none.
    /// </summary>
    public interface IRoleRestrictedCommand
    {
        ProjectCapability? RequiredCapability { get; }
    }
}
