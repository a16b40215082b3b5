/*
 * Walks GroupTools through a group's life on two single fixtures added with MappingTools: create
 * with a colour, add members, rename, remove all members and delete, with GlobalCommands.Undo in
 * between. It also checks refusals for a bad colour and an unknown group.
 */
using TorveRia.Common;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using static TorveRia.Mcp.Tests.PatchTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class GroupToolsTests
{
    [Fact]
    public void Groups_are_created_filled_emptied_renamed_and_deleted_with_undo()
    {
        var host = Start();
        var mapping = new MappingTools();
        string a = Json(mapping.AddSingleFixture(new[] { 0d, 0 }, host.Pixel.guid.ToString())).GetProperty("elementGuid").GetString()!;
        string b = Json(mapping.AddSingleFixture(new[] { 1d, 0 }, host.Pixel.guid.ToString())).GetProperty("elementGuid").GetString()!;
        var tools = new GroupTools();

        // Lower-case hex without "#" comes back as #FF0000, and this first group gets the short
        // name G1.
        var created = Json(tools.Create("Bar", new[] { a }, "ff0000"));
        string id = created.GetProperty("id").GetString()!;
        Assert.Equal("#FF0000", created.GetProperty("color_hex").GetString());
        Assert.Equal("G1", created.GetProperty("short_name").GetString());
        // a is already a member, so adding b and a again leaves two members.
        tools.Add(id, new[] { b, a });
        Assert.Equal(2, Json(tools.Members(id, null, null)).GetProperty("total_count").GetInt32());
        tools.Rename(id, "Truss");

        // Removing every member deletes the group; undo brings it back with its members.
        Assert.True(Json(tools.Remove(id, new[] { a, b })).GetProperty("group_removed").GetBoolean());
        Assert.Empty(host.Groups.Groups);
        GlobalCommands.Undo();
        Assert.Equal(2, Json(tools.Members(id, null, null)).GetProperty("total_count").GetInt32());
        Assert.Equal("Truss", Json(tools.List()).GetProperty("groups")[0].GetProperty("name").GetString());

        // One id is a fresh GUID that matches no group, so only one group counts as deleted.
        Assert.Equal(1, Json(tools.Delete(new[] { id, Guid.NewGuid().ToString() })).GetProperty("deleted").GetInt32());
        GlobalCommands.Undo();
        Assert.Single(host.Groups.Groups);
        // Five hex digits is not a valid colour.
        Assert.Throws<McpToolException>(() => tools.SetColor(id, "#12345"));
        Assert.Throws<McpToolException>(() => tools.Add(Guid.NewGuid().ToString(), new[] { a }));
    }
}
