// Example driver of LightStreamCuePlayer: the player device's side. It patches the fixtures, loads a
// decrypted cue, plays it on groups and pulls RenderFrame at the cue's frame rate, sending every universe
// as an ArtDmx packet to 127.0.0.1:6454 and printing the first channels.
// Usage: dotnet run --project examples/LightStreamCuePlayer.Example [patch.json] [cue file] [target IP]
using System.Net;
using System.Net.Sockets;
using LightStreamCuePlayer;

var show = Path.Combine(AppContext.BaseDirectory, "show");
var patchPath = args.Length > 0 ? args[0] : Path.Combine(show, "patch.json");
var cuePath = args.Length > 1 ? args[1] : Path.Combine(show, "chase.cue");
var target = new IPEndPoint(IPAddress.Parse(args.Length > 2 ? args[2] : "127.0.0.1"), 6454);
const double Fps = 8;

using var runtime = new CueRuntime();
using var udp = new UdpClient();
runtime.SetPatch(File.ReadAllText(patchPath));
runtime.LoadCue("chase", cuePath, Fps, loop: true);
var cue = runtime.GetLoadedCues().Single();
Console.WriteLine($"cue {cue.CueId}: {cue.FrameCount} frames, {cue.UniverseCount} universes at {cue.FrameRate} fps");

byte sequence = 0;
var sent = 0;
void Run(string what, double seconds)
{
    Console.WriteLine($"-- {what}");
    var end = DateTime.UtcNow.AddSeconds(seconds);
    while (DateTime.UtcNow < end)
    {
        // RenderFrame returns its live buffers: send them before the next call.
        foreach (var (universe, dmx) in runtime.RenderFrame(DateTime.UtcNow).OrderBy(u => u.Key))
        {
            var packet = new byte[18 + dmx.Length];
            "Art-Net\0"u8.CopyTo(packet);
            packet[9] = 0x50;                                  // OpDmx, little-endian 0x5000
            packet[11] = 14;                                   // protocol version
            packet[12] = ++sequence == 0 ? ++sequence : sequence;
            packet[14] = (byte)(universe & 0xFF);
            packet[15] = (byte)(universe >> 8);
            packet[16] = (byte)(dmx.Length >> 8);
            packet[17] = (byte)dmx.Length;
            dmx.CopyTo(packet, 18);
            udp.Send(packet, packet.Length, target);
            sent++;
            Console.WriteLine($"   universe {universe}: {string.Join(' ', dmx.Take(24).Select(b => b.ToString("X2")))}");
        }
        var state = string.Join(", ", runtime.GetPlaybackState().Select(s =>
            $"{s.GroupId}:{s.CueId} frame {s.CurrentFrame} weight {s.Weight:0.00}{(s.IsFadingOut ? " (out)" : "")}"));
        Console.WriteLine($"   [{state}]");
        Thread.Sleep(TimeSpan.FromSeconds(1 / Fps));
    }
}

runtime.PlayCueOnGroup("all", "chase", fadeIn: TimeSpan.FromSeconds(0.5));
Run("play on all, 0.5 s fade-in", 1.0);
runtime.SetBlackout(true);
Run("blackout", 0.25);
runtime.SetBlackout(false);
runtime.StopAll(TimeSpan.FromSeconds(0.5));
Run("stop all, 0.5 s fade-out", 0.75);
Console.WriteLine($"sent {sent} Art-Net packets to {target}");
