/*
 * Runs the playlist and playback tools on MediaTestHost. Playlist edits and a composition delete
 * are checked and unwound through the global undo stack; playback goes to a media player double
 * that records each PlayMedia call, so the test can see what was played and from which source.
 */
using NorraNia.MediaItems;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;
using static TorveRia.Mcp.Tests.MediaTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class PlaylistToolsTests
{
    [Fact]
    public void Playlist_edits_are_undoable_and_deleting_a_composition_takes_its_entries()
    {
        var host = Start();
        var compositions = new CompositionTools();
        int a = Json(compositions.Add("A")).GetProperty("id").GetInt32();
        int b = Json(compositions.Add("B")).GetProperty("id").GetInt32();
        var tools = new PlaylistTools();
        int id = Json(tools.Create("Evening")).GetProperty("playlistId").GetInt32();

        // The repeated b and the unknown id 99 are not added, leaving [a, b]; removing indices 0,
        // 0 and 7 removes index 0 once and ignores 7, leaving [b].
        Assert.Equal(2, Json(tools.AddItems(id, new[] { a, b, b, 99 })).GetProperty("added").GetInt32());
        Assert.Equal(1, Json(tools.RemoveItems(id, new[] { 0, 0, 7 })).GetProperty("removed").GetInt32());
        tools.Rename(id, "Night");
        var got = Json(tools.Get(id));
        Assert.Equal("Night", got.GetProperty("name").GetString());
        Assert.Equal(b, got.GetProperty("items")[0].GetProperty("mediaItemId").GetInt32());

        // Deleting composition b also removes its playlist entry, and one Undo brings both back.
        compositions.Delete(new[] { b });
        Assert.Empty(host.Playlists.Playlists.Single().PlayListItems);
        GlobalCommands.Undo();
        Assert.Equal("B", host.Playlists.Playlists.Single().PlayListItems.Single().MediaItem.Header);
        GlobalCommands.Undo();
        // These undo the rename and the removal, giving two entries again.
        GlobalCommands.Undo();
        Assert.Equal(2, host.Playlists.Playlists.Single().PlayListItems.Count);

        // The repeated id and the unknown 5 count nothing, so one playlist is deleted.
        Assert.Equal(1, Json(tools.Delete(new[] { id, id, 5 })).GetProperty("deleted").GetInt32());
        Assert.Throws<McpToolException>(() => tools.Get(id));
        GlobalCommands.Undo();
        // The name is "Evening" again because the rename was undone earlier.
        Assert.Equal("Evening", Json(tools.List()).GetProperty("playlists")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void Playback_plays_a_scene_or_a_playlist_and_reports_the_player_state()
    {
        var host = Start();
        int scene = Json(new CompositionTools().Add("Intro")).GetProperty("id").GetInt32();
        var played = new List<(IFadeItem Item, PlaySource Source)>();
        // GetFirstMediaItem answers with the last played item, so Status reports what Play just
        // sent.
        var groups = Fake<IGroupPlaybackService>.Create(new() { ["Snapshot"] = _ => new List<GroupPlaybackSnapshot>() });
        ((IContainerRegistry)ContainerLocator.Container).RegisterInstance(groups);
        ((IContainerRegistry)ContainerLocator.Container).RegisterInstance(Fake<IMediaPlayer>.Create(new()
        {
            ["get_DefaultFade"] = _ => new Fade(),
            ["DefaultFadeMediaItem"] = a => Fake<IFadeItem>.Create(new() { ["get_MediaItem"] = _ => a[0] }),
            ["PlayMedia"] = a => { played.Add(((IFadeItem)a[0]!, (PlaySource)a[1]!)); return null; },
            ["GetFirstMediaItem"] = _ => played.LastOrDefault().Item?.MediaItem,
            ["get_Status"] = _ => "Playing",
        }));
        var tools = new PlaybackTools();

        Assert.Equal("scene", Json(tools.Play(scene_id: scene)).GetProperty("kind").GetString());
        Assert.Equal("Intro", Json(tools.Status()).GetProperty("current_item").GetProperty("header").GetString());
        // A scene and a playlist together are refused, and so is an empty playlist below.
        Assert.Throws<McpToolException>(() => tools.Play(scene_id: scene, playlist_id: 1));

        var playlists = new PlaylistTools();
        int id = Json(playlists.Create(null)).GetProperty("playlistId").GetInt32();
        Assert.Throws<McpToolException>(() => tools.Play(playlist_id: id));
        playlists.AddItems(id, new[] { scene });
        tools.Play(playlist_id: id);
        var (item, source) = played.Last();
        Assert.Equal(PlaySource.PlaylistManager, source);
        // A playlist is played as a FadePlaylist from the playlist manager source.
        Assert.Equal(scene, ((FadePlaylist)item).MediaItem.ID);

        Assert.Equal(50, Json(tools.SetBrightness(50)).GetProperty("master_brightness_percent").GetDouble());
        // 50 percent becomes 0.5 on the 0 to 1 brightness control.
        Assert.Equal(0.5, host.Brightness.Value);
    }
}
