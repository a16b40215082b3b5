/*
 * Tests the crash-report pipeline. CrashReportPreparer builds one zip per crash through
 * SupportReport.BuildCrashFileAsync. It packs a raw dump as .7z and deletes the raw file.
 * MergeAsync then joins the per-crash packages into one, and MarkSent followed by Cleanup empties
 * the reports folder. The preparer reads live crashes, unsent crashes and dump paths through
 * delegates set by the test, so the test controls what each step sees. Two more tests build a full
 * report archive without a hub, once plain and once with two crashes.
 */
using Prism.Ioc;
using System.IO.Compression;
using TorveRia.Common.Utils;
using TorveRia.Support.Core;
using TorveRia.Support.Diagnostics;

namespace TorveRia.Support.Tests;

/// <summary>Crash packages: prepared one per crash with the dump packed as 7z, merged into one, cleaned up once sent.</summary>
public sealed class CrashReportTests : SupportTestBase
{
    [Fact]
    public async Task Crashes_are_prepared_merged_into_one_package_and_removed_once_sent()
    {
        var reports = Path.Combine(Docs, "logs", "reports");
        var dumps = Path.Combine(Docs, "CrashDumps");
        Directory.CreateDirectory(dumps);
        // The process id 4001 in the file name ties this dump to crash a. The dump lookup below
        // returns it only for that pid.
        var rawDump = Path.Combine(dumps, "TorveRia.exe.4001.dmp");
        // A 200,000-byte body gives the packer a real file to compress.
        File.WriteAllBytes(rawDump, Enumerable.Range(0, 200_000).Select(i => (byte)(i % 7)).ToArray());
        File.WriteAllText(Path.Combine(dumps, "TorveRia.exe.4001.crash.txt"), "System.NullReferenceException");
        var now = DateTime.UtcNow;
        // A log line one minute before the crash, in local time and in the log's timestamp format.
        File.WriteAllText(Path.Combine(Docs, "logs", "log.txt"),
            $"{now.AddMinutes(-1).ToLocalTime():yyyy-MM-dd HH:mm:ss.ffff} ERROR before the crash\n");
        // Crash a (4001) happened 30 s ago and b (4002) now. Only b is a Hang, which the merged
        // README must show.
        UnsentCrash a = new(4001, now.AddSeconds(-30), "show.ls"), b = new(4002, now, "show.ls", CrashKind.Hang);
        // LiveCrashes copies this list on each call, so clearing it later changes what Cleanup
        // sees.
        var live = new List<int> { 4001, 4002 };

        var tools = RemoteToolRegistry.CreateDefault();
        // The build delegate forwards every argument to BuildCrashFileAsync with the default
        // tools, the container and the dumps folder. The dump lookup returns rawDump only for pid
        // 4001, and only while the file still exists.
        var preparer = new CrashReportPreparer(reports,
            (path, crashes, dumpsOf, dumpOnly, progress, ct) => SupportReport.BuildCrashFileAsync(path, tools, Container, crashes, dumpsOf, dumpOnly, progress, ct, dumps),
            pid => pid == 4001 && File.Exists(rawDump) ? rawDump : null)
        {
            RawDumpsDir = dumps,
            LiveCrashes = () => live.ToHashSet(),
            Unsent = () => [a, b],
            DropUnsent = _ => { },
            IsOwnCrash = _ => false,
            CrashProcessAlive = (_, _) => false,
        };

        // Each Prepare returns an object whose Task completes with the package; a and b are
        // prepared one after the other.
        var first = await preparer.Prepare([a]).Task;
        var second = await preparer.Prepare([b]).Task;
        // Only a had a dump, so the first package lists 4001 and the second lists none.
        Assert.Equal([4001], first.DumpIds);
        Assert.Empty(second.DumpIds);
        using (var zip = ZipFile.OpenRead(first.Path))
        {
            // The dump sits under crashes/<pid>/ with ".7z" appended to its name. Its first six
            // bytes must be the 7z signature.
            var packed = zip.GetEntry("crashes/4001/TorveRia.exe.4001.dmp.7z")!;
            using var s = packed.Open();
            var signature = new byte[6];
            s.ReadExactly(signature);
            Assert.Equal(new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C }, signature);
            Assert.NotNull(zip.GetEntry("crashes/4001/TorveRia.exe.4001.crash.txt"));
            Assert.NotNull(zip.GetEntry("system/os.json"));
        }
        Assert.False(File.Exists(rawDump));   // packed, so the raw dump is gone

        // The merge keeps a's packed dump, stores b's crash text as crash.txt, and holds
        // system/os.json exactly once.
        var merged = await preparer.MergeAsync([a, b], [first, second], CancellationToken.None);
        using (var zip = ZipFile.OpenRead(merged.Path))
        {
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("crashes/4001/TorveRia.exe.4001.dmp.7z", names);
            Assert.Contains("crashes/4002/crash.txt", names);
            Assert.Single(names, n => n == "system/os.json");
            using var readme = new StreamReader(zip.GetEntry("README.txt")!.Open());
            Assert.Contains("4002: зависание", readme.ReadToEnd());
        }
        // The merged package reports both process ids, in the order the crashes were given.
        Assert.Equal([4001, 4002], merged.ProcessIds);

        // Sent: the merged package and the reports it covers go, and so does the packed dump.
        preparer.MarkSent(merged);
        // Clearing the live list before Cleanup means no crash counts as live, so the sent reports
        // and the packed dump can all go.
        live.Clear();
        preparer.Cleanup();
        Assert.Empty(Directory.GetFiles(reports));
    }

    [Fact]
    public async Task Report_archive_without_a_hub_holds_the_sections_and_the_crash_files()
    {
        // Without artnet.listen, which would hold the Art-Net port for 10 s.
        using var svc = new RemoteSupportService(new RemoteToolRegistry(RemoteToolRegistry.CreateDefault().All.Where(t => t.Name != "artnet.listen")),
            Container.Resolve<HubClient>(), Container);
        var path = await svc.BuildReportArchiveAsync(new TorveRia.Common.Interfaces.Remote.SupportReportRequest { Note = "offline" }, null, CancellationToken.None);

        // The archive is written under Docs/logs with SupportReport.ArchivePrefix as its name's
        // prefix.
        Assert.StartsWith(Path.Combine(Docs, "logs", SupportReport.ArchivePrefix), path);
        // MeasureZip returns byte sizes per section plus "total". Total must cover at least system
        // plus project.
        var sizes = SupportReport.MeasureZip(path!);
        Assert.True(sizes["system"] > 0);
        Assert.True(sizes["total"] >= sizes["system"] + sizes["project"]);
    }

    [Fact]
    public async Task Report_archive_of_two_crashes_holds_both()
    {
        using var svc = new RemoteSupportService(new RemoteToolRegistry(RemoteToolRegistry.CreateDefault().All.Where(t => t.Name != "artnet.listen")),
            Container.Resolve<HubClient>(), Container);
        // Both pids are reported as live, and each crash in the request then gets its own
        // crash.txt in the archive.
        svc.CrashReports.LiveCrashes = () => [4001, 4002];
        var now = DateTime.UtcNow;
        var path = await svc.BuildReportArchiveAsync(new TorveRia.Common.Interfaces.Remote.SupportReportRequest
            { Crashes = [new UnsentCrash(4001, now.AddSeconds(-30), "show.ls"), new UnsentCrash(4002, now, "show.ls")] }, null, CancellationToken.None);

        using var zip = ZipFile.OpenRead(path!);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("crashes/4001/crash.txt", names);
        Assert.Contains("crashes/4002/crash.txt", names);
    }
}
