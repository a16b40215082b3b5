/*
 * Manages fixture groups through MCP tools. Each one calls a TierGate check and then hands off to
 * IGroupActions from the Prism container. Listing groups and their members is read-tier; create,
 * add, remove, rename, recolour and delete are infrastructure-tier. Groups are addressed by the
 * group_id string that fixture_group_list returns, and members by element GUID strings. Only
 * Create adjusts an argument before forwarding it.
 */
using System;
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>Fixture groups: named, colored sets of fixtures.</summary>
[McpServerToolType]
public sealed class GroupTools
{
    /// <summary>
    /// Resolved on each access, so the class holds no group state.
    /// </summary>
    private static IGroupActions Actions => ContainerLocator.Container.Resolve<IGroupActions>();

    [McpServerTool(Name = "fixture_group_list")]
    [System.ComponentModel.Description("Lists fixture groups: group_id, name, hotkey number (Ctrl+N assigns, N recalls), color, member and pixel counts. Members are listed by fixture_group_members.")]
    public object List()
    {
        TierGate.Read();
        return Actions.List();
    }

    [McpServerTool(Name = "fixture_group_create")]
    [System.ComponentModel.Description("Creates a fixture group with the given members (element GUIDs, may be empty) and optional color '#RRGGBB'. The name is made unique. Undoable.")]
    public object Create(
        [System.ComponentModel.Description("Group name.")] string name,
        [System.ComponentModel.Description("Element GUIDs to put into the group (max 500). Splines count as one member.")] string[] element_guids = null,
        [System.ComponentModel.Description("Optional color '#RRGGBB'.")] string color = null)
    {
        TierGate.Infrastructure();
        // Coalescing to Array.Empty lets a group be created with no members: the action always
        // gets an array, never null, and no new empty array is allocated.
        return Actions.Create(name, element_guids ?? Array.Empty<string>(), color);
    }

    [McpServerTool(Name = "fixture_group_add")]
    [System.ComponentModel.Description("Adds fixtures (max 500) to an existing group. Already present ones are skipped. Undoable.")]
    public object Add(
        [System.ComponentModel.Description("group_id from fixture_group_list.")] string group_id,
        [System.ComponentModel.Description("Element GUIDs.")] string[] element_guids)
    {
        TierGate.Infrastructure();
        // The array is forwarded unchanged; skipping members already present and enforcing the 500
        // limit are handled by the action.
        return Actions.AddFixtures(group_id, element_guids);
    }

    [McpServerTool(Name = "fixture_group_remove")]
    [System.ComponentModel.Description("Removes fixtures from a group. A group left empty is deleted (group_deleted: true). Undoable.")]
    public object Remove(
        [System.ComponentModel.Description("group_id from fixture_group_list.")] string group_id,
        [System.ComponentModel.Description("Element GUIDs.")] string[] element_guids)
    {
        TierGate.Infrastructure();
        // The action deletes a group that is left empty and reports that as group_deleted in the
        // result.
        return Actions.RemoveFixtures(group_id, element_guids);
    }

    [McpServerTool(Name = "fixture_group_rename")]
    [System.ComponentModel.Description("Renames a group (name made unique). Undoable.")]
    public object Rename(
        [System.ComponentModel.Description("group_id.")] string group_id,
        [System.ComponentModel.Description("New name.")] string name)
    {
        TierGate.Infrastructure();
        // Making the new name unique is left to the action.
        return Actions.Rename(group_id, name);
    }

    [McpServerTool(Name = "fixture_group_set_color")]
    [System.ComponentModel.Description("Sets the group color '#RRGGBB' (null/empty clears it). Undoable.")]
    public object SetColor(
        [System.ComponentModel.Description("group_id.")] string group_id,
        [System.ComponentModel.Description("'#RRGGBB' or empty to clear.")] string color = null)
    {
        TierGate.Infrastructure();
        // A null color is passed through and, like an empty string, clears the colour, as the
        // description states.
        return Actions.SetColor(group_id, color);
    }

    [McpServerTool(Name = "fixture_group_delete")]
    [System.ComponentModel.Description("Deletes groups by id — one undoable step. Fixtures themselves stay in the patch.")]
    public object Delete([System.ComponentModel.Description("group_ids (max 500).")] string[] group_ids)
    {
        TierGate.Infrastructure();
        // All ids go in one call so that the whole deletion forms a single undo step.
        return Actions.Delete(group_ids);
    }

    [McpServerTool(Name = "fixture_group_members")]
    [System.ComponentModel.Description("Lists the members of a group (element_guid, header, kind) with cursor pagination.")]
    public object Members(
        [System.ComponentModel.Description("group_id.")] string group_id,
        [System.ComponentModel.Description("Pagination cursor (offset).")] int? cursor = null,
        [System.ComponentModel.Description("Max items (default 100, max 500).")] int? limit = null)
    {
        TierGate.Read();
        // cursor and limit stay nullable, so the action can apply its default of 100 and its cap
        // of 500 when they are omitted.
        return Actions.Members(group_id, cursor, limit);
    }
}
