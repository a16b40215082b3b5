/*
 * Tests CueRuntime end to end by writing small cue files into temp directories, loading them
 * against a fixed two-fixture patch and checking the DMX bytes that RenderFrame returns at chosen
 * times. Runtime() builds the shared setup: "count" is four looping frames on universes 1 and 2,
 * and "full" is one frame of 200 on universe 1, both loaded with a rate of 10. Each test drives
 * playback, fades, blackout, compositions or unloading from there, then checks results through
 * GetPlaybackState and the other queries.
 */
using LightStreamCuePlayer;

namespace LightStreamCuePlayer.Tests;

public class CueRuntimeTests
{
    // f1: universe 1, channels 1-3; f2: universe 1, channels 10-11 and universe 2, channel 1.
    const string Patch = """
        {"fixtures":[
           {"id":"f1","patch":[{"universe":1,"address":1,"channels":3}]},
           {"id":"f2","patch":[{"universe":1,"address":10,"channels":2},{"universe":2,"address":1,"channels":1}]}],
         "groups":[{"id":"all","fixtures":["f1","f2"]},{"id":"front","fixtures":["f1","ghost"]}]}
        """;

    /// <summary>A decrypted cue: the 1024-byte "MediaMaster" header, then frames × universes Art-Net packets
    /// whose DMX bytes are value(frame) on every channel.</summary>
    static string WriteCue(int frames, Func<int, byte> value, params int[] universes)
    {
        // Each call gets its own temp subdirectory, so the fixed name x.cue never collides between
        // cues.
        var path = Path.Combine(Directory.CreateTempSubdirectory("cue").FullName, "x.cue");
        using var w = new BinaryWriter(File.Create(path));
        var header = new byte[1024];
        "MediaMaster"u8.CopyTo(header);
        header[11] = 1;
        // The frame count goes at offset 12 and the universe count at 16, as 32-bit ints in
        // machine byte order.
        BitConverter.GetBytes(frames).CopyTo(header, 12);
        BitConverter.GetBytes(universes.Length).CopyTo(header, 16);
        w.Write(header);
        // Packets are written frame by frame, with every universe of frame 0 before any of frame
        // 1.
        for (var f = 0; f < frames; f++)
            foreach (var u in universes)
            {
                // 530 bytes is an 18-byte packet head plus 512 DMX bytes. The universe number goes
                // low byte first at offsets 14 and 15.
                var packet = new byte[530];
                packet[14] = (byte)u; packet[15] = (byte)(u >> 8);
                Array.Fill(packet, value(f), 18, 512);
                w.Write(packet);
            }
        return path;
    }

    static CueRuntime Runtime()
    {
        var runtime = new CueRuntime();
        runtime.SetPatch(Patch);
        // Frame f of "count" carries 10 * (f + 1), so frames 0 to 3 are 10, 20, 30 and 40.
        runtime.LoadCue("count", WriteCue(4, f => (byte)(10 * (f + 1)), 1, 2), 10, loop: true);
        runtime.LoadCue("full", WriteCue(1, _ => 200, 1), 10, loop: false);
        return runtime;
    }

    [Fact]
    public void PlayCueOnGroup_RendersPatchedChannelsFrameByFrame()
    {
        using var runtime = Runtime();
        runtime.PlayCueOnGroup("all", "count");
        var t0 = DateTime.UtcNow;

        var u1 = runtime.RenderFrame(t0.AddMilliseconds(150))[1];      // frame 1 → 20
        // Indexes 0 to 2 are f1's channels 1 to 3. Channel 4 is unpatched and stays 0.
        Assert.Equal(new byte[] { 20, 20, 20, 0 }, u1[..4]);
        // Indexes 8 to 11 are channels 9 to 12, where only channels 10 and 11 belong to f2.
        Assert.Equal(new byte[] { 0, 20, 20, 0 }, u1[8..12]);
        // Universe 2 channel 1 is f2's second patch entry, so it follows the same frame.
        Assert.Equal(20, runtime.RenderFrame(t0.AddMilliseconds(150))[2][0]);
        Assert.Equal(10, runtime.RenderFrame(t0.AddMilliseconds(450))[1][0]);   // frame 4 loops to 0

        var state = Assert.Single(runtime.GetPlaybackState());
        Assert.Equal(("all", "count", true, 4), (state.GroupId, state.CueId, state.IsPlaying, state.TotalFrames));
        Assert.True(runtime.IsGroupPlaying("all"));
        Assert.Equal(new[] { "count", "full" }, runtime.GetLoadedCues().Select(c => c.CueId).Order());
    }

    [Fact]
    public void Groups_OverrideAllAndCrossfade()
    {
        using var runtime = Runtime();
        runtime.PlayCueOnGroup("all", "count");
        runtime.PlayCueOnGroup("front", "full", fadeIn: TimeSpan.FromSeconds(10));
        var t0 = DateTime.UtcNow;

        // Halfway through the fade "front" is mixed 50/50 over the "all" group, and only on its own channels.
        var u1 = runtime.RenderFrame(t0.AddSeconds(5.05));               // "all" at frame 2 → 30
        Assert.InRange(u1[1][0], 110, 125);                               // (30 + 200) / 2
        // Index 9 is f2's channel 10. f2 is outside "front", so it keeps the "all" value of 30.
        Assert.Equal(30, u1[1][9]);
        // Once the 10 s fade has finished, f1 holds the full 200.
        Assert.Equal(200, runtime.RenderFrame(t0.AddSeconds(11))[1][2]);

        // A new cue on a playing group fades the old one out beside it.
        runtime.PlayCueOnGroup("front", "count", fadeOut: TimeSpan.FromSeconds(1));
        // Before any render the replaced cue is still listed as fading out. A render 2 s later,
        // past its 1 s fade, removes it.
        Assert.Contains(runtime.GetPlaybackState(), s => s.GroupId == "front" && s.CueId == "full" && s.IsFadingOut);
        runtime.RenderFrame(DateTime.UtcNow.AddSeconds(2));
        Assert.DoesNotContain(runtime.GetPlaybackState(), s => s.IsFadingOut);

        runtime.SetBlackout(true);
        Assert.True(runtime.IsBlackout);
        Assert.All(runtime.RenderFrame(DateTime.UtcNow).Values, b => Assert.All(b, v => Assert.Equal(0, v)));
        runtime.SetBlackout(false);

        runtime.StopAll(TimeSpan.FromSeconds(1));
        // Groups stop counting as playing at once, but their entries remain as fading out until a
        // render past the fade time.
        Assert.False(runtime.IsGroupPlaying("all"));
        Assert.All(runtime.GetPlaybackState(), s => Assert.True(s.IsFadingOut));
        Assert.All(runtime.RenderFrame(DateTime.UtcNow.AddSeconds(2)).Values, b => Assert.All(b, v => Assert.Equal(0, v)));
        Assert.Empty(runtime.GetPlaybackState());
    }

    [Fact]
    public void LoadComposition_GroupOnAndOff()
    {
        using var runtime = Runtime();
        var track = new CueTrack { FrameRate = 10 };
        track.GroupCueFiles["front"] = WriteCue(2, _ => 90, 1);
        runtime.LoadComposition("show", track);

        var group = Assert.Single(Assert.Single(runtime.GetLoadedCompositions()).Groups);
        // FixtureCount is 1 because "ghost" is not in the patch, and the 3 channels are f1's.
        Assert.Equal(("front", 2, 1, 3), (group.GroupId, group.FrameCount, group.FixtureCount, group.ChannelCount));
        Assert.False(runtime.IsGroupPlaying("front"));

        runtime.GroupOn("front");
        Assert.Equal(90, runtime.RenderFrame(DateTime.UtcNow)[1][0]);
        runtime.GroupOff("front");
        Assert.All(runtime.RenderFrame(DateTime.UtcNow)[1], v => Assert.Equal(0, v));
        // Switching off the composition's only group also leaves no loaded composition.
        Assert.Empty(runtime.GetLoadedCompositions());
    }

    [Fact]
    public void PooledCue_OnAnOffCompositionGroup_ReleasesTheCompositionCue()
    {
        using var runtime = Runtime();
        // Files that already exist are recorded first, so the one created by LoadComposition is
        // found by difference.
        var before = Directory.GetFiles(Path.GetTempPath(), "ls_cue_*.dmx");
        var track = new CueTrack { FrameRate = 10 };
        track.GroupCueFiles["front"] = WriteCue(2, _ => 90, 1);
        runtime.LoadComposition("show", track);
        var mapped = Assert.Single(Directory.GetFiles(Path.GetTempPath(), "ls_cue_*.dmx").Except(before));

        runtime.PlayCueOnGroup("front", "full");
        // Playing a pooled cue on the group deletes the composition's mapped file.
        Assert.False(File.Exists(mapped));
        Assert.Equal(200, runtime.RenderFrame(DateTime.UtcNow)[1][0]);
    }

    [Fact]
    public void UnloadCue_StopsGroupsPlayingIt()
    {
        using var runtime = Runtime();
        runtime.PlayCueOnGroup("all", "count");
        runtime.PlayCueOnGroup("front", "full");
        Assert.True(runtime.UnloadCue("count"));
        // A second unload of the same id returns false. "front" keeps playing "full", which is not
        // affected.
        Assert.False(runtime.UnloadCue("count"));
        Assert.False(runtime.IsGroupPlaying("all"));
        Assert.Equal(200, runtime.RenderFrame(DateTime.UtcNow)[1][0]);

        runtime.UnloadAllCues();
        Assert.Empty(runtime.GetPlaybackState());
        Assert.Empty(runtime.GetLoadedCues());
    }

    [Fact]
    public void BadInputs_AreRejected()
    {
        using var runtime = new CueRuntime();
        Assert.Throws<ArgumentException>(() => runtime.SetPatch(" "));
        // A rate of 0 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => runtime.LoadCue("c", WriteCue(1, _ => 1, 1), 0, true));
        Assert.Throws<FileNotFoundException>(() => runtime.LoadCue("c", "/no/such.cue", 30, true));

        var notDecrypted = WriteCue(1, _ => 1, 1);
        // Changing the first byte breaks the "MediaMaster" marker at the start of the header.
        File.WriteAllBytes(notDecrypted, File.ReadAllBytes(notDecrypted).Select((b, i) => i == 0 ? (byte)'X' : b).ToArray());
        Assert.Throws<InvalidDataException>(() => runtime.LoadCue("c", notDecrypted, 30, true));
        var truncated = WriteCue(2, _ => 1, 1);
        // 1600 bytes is the 1024-byte header plus 576 bytes. That is more than one 530-byte packet
        // but short of the two the header declares.
        File.WriteAllBytes(truncated, File.ReadAllBytes(truncated)[..1600]);
        Assert.Throws<InvalidDataException>(() => runtime.LoadCue("c", truncated, 30, true));

        // Unknown cues and groups are ignored.
        runtime.PlayCueOnGroup("all", "missing");
        runtime.GroupOn("nobody");
        Assert.Empty(runtime.GetPlaybackState());
    }
}
