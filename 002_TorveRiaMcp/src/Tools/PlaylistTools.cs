/*
 * Exposes the current project's playlists as MCP tools. Each public method is a named tool whose
 * Description text is what a client reads. Each tool first calls a TierGate check and then passes
 * its arguments unchanged to the IPlaylistActions service. playlist_list and playlist_get use the
 * Read gate, while creating, deleting, adding, removing and renaming use the Content gate. Every
 * result is an untyped object built by the action service and returned as is.
 */
using System.ComponentModel;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Playlists of the current project.
/// </summary>
[McpServerToolType]
public sealed class PlaylistTools
{
    /// <summary>
    /// Expression-bodied, so the container is asked for IPlaylistActions on every access rather
    /// than once. The class has no field, so any state lives behind the resolved service.
    /// </summary>
    static TorveRia.Mcp.Actions.IPlaylistActions Actions =>
        ContainerLocator.Container.Resolve<TorveRia.Mcp.Actions.IPlaylistActions>();

    [McpServerTool(Name = "playlist_list"), Description(
        "Lists all playlists in the current project with item count and total duration.")]
    public object List()
    {
        // The gate runs before Actions is read, so if it throws, the service is never resolved and
        // nothing is listed.
        TierGate.Read();
        return Actions.List();
    }

    /// <summary>
    /// The 0-based index in this tool's output is the value playlist_remove_items takes, so a
    /// client should read positions here before removing.
    /// </summary>
    [McpServerTool(Name = "playlist_get"), Description(
        "Returns a playlist's full contents: name, items in order with media_item_id, name, repetition_count, " +
        "time bounds. The 0-based 'index' value is what playlist_remove_items expects.")]
    public object Get(
        [Description("Playlist ID from playlist_list.")] int playlist_id)
    {
        TierGate.Read();
        return Actions.Get(playlist_id);
    }

    [McpServerTool(Name = "playlist_create"), Description(
        "Creates an empty playlist. Returns the auto-assigned id and the name (passed name is used as-is — no auto-uniquification).")]
    public object Create(
        [Description("Display name. Defaults to 'Playlist' if omitted.")] string? name = null)
    {
        // A null name is passed on as null, so the 'Playlist' default named in the description is
        // applied by the action service.
        TierGate.Content();
        return Actions.Create(name);
    }

    [McpServerTool(Name = "playlist_delete"), Description(
        "Deletes playlists by ID. Calendar events that referenced these playlists have their WhatPlaying cleared. Max 500 ids per call. Undoable.")]
    public object Delete(
        [Description("Playlist IDs.")] int[] playlist_ids)
    {
        TierGate.Content();
        return Actions.Delete(playlist_ids);
    }

    [McpServerTool(Name = "playlist_add_items"), Description(
        "Appends media items (compositions) to the end of a playlist. media_item_ids come from composition_list. Max 500 per call.")]
    public object AddItems(
        [Description("Target playlist ID.")] int playlist_id,
        [Description("Composition IDs to append.")] int[] media_item_ids)
    {
        TierGate.Content();
        return Actions.AddItems(playlist_id, media_item_ids);
    }

    [McpServerTool(Name = "playlist_remove_items"), Description(
        "Removes playlist entries by 0-based position (the 'index' field from playlist_get items). Max 500 indexes per call. Undoable.")]
    public object RemoveItems(
        [Description("Target playlist ID.")] int playlist_id,
        [Description("Item positions to remove.")] int[] indexes)
    {
        // The 500-per-call limit in the description is not checked in this method, so it rests
        // entirely on RemoveItems.
        TierGate.Content();
        return Actions.RemoveItems(playlist_id, indexes);
    }

    [McpServerTool(Name = "playlist_rename"), Description(
        "Renames a playlist. Undoable.")]
    public object Rename(
        [Description("Playlist ID.")] int playlist_id,
        [Description("New display name.")] string name)
    {
        TierGate.Content();
        return Actions.Rename(playlist_id, name);
    }
}
