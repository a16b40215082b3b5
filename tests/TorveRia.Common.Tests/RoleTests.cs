/*
 * Tests ProjectRoleService: lower roles lose capabilities, moving down needs no password, and
 * moving up to a role with a password needs the right one. It also tests that RoleCommandPolicy
 * blocks a restricted command on the shared ProjectRoles.Service and raises ActionBlocked. The
 * second test changes that shared service, so it restores the role and unsubscribes in a finally
 * block.
 */
using TorveRia.Common.Roles;

namespace TorveRia.Common.Tests;

public class RoleTests
{
    [Fact]
    public void Lower_roles_lose_capabilities_and_moving_up_asks_for_the_password()
    {
        var roles = new ProjectRoleService();
        // A new service starts with both flags checked together.
        Assert.True(roles.Has(ProjectCapability.ManageRoles | ProjectCapability.EditPatch));

        roles.SetPassword(ProjectRole.Admin, "secret");
        Assert.True(roles.TrySwitchRole(ProjectRole.Operator, null));
        Assert.False(roles.Has(ProjectCapability.EditScene));
        Assert.True(roles.Has(ProjectCapability.EditEffects));

        // Only the admin role has a password set, so moving to Engineer needs none.
        Assert.False(roles.IsPasswordRequired(ProjectRole.Engineer));
        Assert.True(roles.TrySwitchRole(ProjectRole.Engineer, null));
        Assert.False(roles.Has(ProjectCapability.ManageRoles));

        Assert.False(roles.TrySwitchRole(ProjectRole.Admin, "wrong"));
        // A refused switch leaves the current role unchanged.
        Assert.Equal(ProjectRole.Engineer, roles.CurrentRole);
        Assert.True(roles.TrySwitchRole(ProjectRole.Admin, "secret"));
    }

    /// <summary>
    /// A command that needs EditPatch, used to trigger the policy check.
    /// </summary>
    private sealed class PatchEdit : IRoleRestrictedCommand
    {
        public ProjectCapability? RequiredCapability => ProjectCapability.EditPatch;
    }

    [Fact]
    public void Policy_blocks_a_restricted_command_for_a_role_without_the_capability()
    {
        var service = ProjectRoles.Service;
        ProjectCapability? blocked = null;
        EventHandler<ProjectCapability> onBlocked = (_, c) => blocked = c;
        service.ActionBlocked += onBlocked;
        try
        {
            // The shared service is at a role with EditPatch when the test starts.
            Assert.True(RoleCommandPolicy.CanExecute(new PatchEdit()));
            service.TrySwitchRole(ProjectRole.Operator, null);
            Assert.False(RoleCommandPolicy.CanExecute(new PatchEdit()));
            // The blocked check reports the missing capability through the event.
            Assert.Equal(ProjectCapability.EditPatch, blocked);
            // An object that does not declare a capability is never blocked.
            Assert.True(RoleCommandPolicy.CanExecute(new object()));
        }
        finally
        {
            // The service is shared across tests, so the handler and role are restored even if an
            // assertion fails.
            service.ActionBlocked -= onBlocked;
            service.TrySwitchRole(ProjectRole.Admin, null);
        }
    }
}
