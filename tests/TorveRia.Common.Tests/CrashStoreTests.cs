/*
 * Tests that the unsent-crash store keeps one entry per process with its kind and flags, drops
 * expired or sent entries, and lets journal entries override only weaker kinds. It also tests that
 * the hang-dump writer writes where the crash-dump lookup searches. The store is static, so the
 * constructor points it at a temp folder and a fixed clock, and Dispose undoes both before
 * deleting the folder.
 */
using TorveRia.Common.Utils;

namespace TorveRia.Common.Tests;

public sealed class CrashStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torveria-crash-").FullName;
    private static readonly DateTime Now = new(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);

    public CrashStoreTests()
    {
        // The store's folder and clock are static, so each test instance must set them and Dispose
        // must clear them, or later tests would use this folder and time.
        UnsentCrashStore.DirectoryOverride = _dir;
        UnsentCrashStore.NowOverride = Now;
    }

    public void Dispose()
    {
        UnsentCrashStore.DirectoryOverride = null;
        UnsentCrashStore.NowOverride = null;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Unsent_crashes_keep_kind_and_flags_and_leave_when_sent_or_expired()
    {
        // Process 100 is added twice, the second time without auto-send. The entry for process 200
        // is older than the store keeps, so it is not listed.
        UnsentCrashStore.Add(new UnsentCrash(100, Now.AddHours(-1), "Show|A", CrashKind.Hang, AutoSend: true));
        UnsentCrashStore.Add(new UnsentCrash(100, Now.AddHours(-1), "Show", CrashKind.Hang));
        UnsentCrashStore.Add(new UnsentCrash(200, Now.AddDays(-31), "Old"));
        UnsentCrashStore.Add(new UnsentCrash(300, Now.AddMinutes(-5), "Gpu", CrashKind.GpuLost));

        var list = UnsentCrashStore.List();
        // Only the newest entry comes first, each process appears once, and the 31-day-old entry
        // is gone.
        Assert.Equal(new[] { 300, 100 }, list.Select(c => c.ProcessId));
        var hang = UnsentCrashStore.Find(100);
        // The second add for process 100 does not clear the hang kind or the auto-send flag.
        Assert.Equal((CrashKind.Hang, true), (hang.Kind, hang.AutoSend));

        // A journal entry replaces a stored GPU loss but not a stored crash.
        UnsentCrashStore.AddFromJournal(new UnsentCrash(300, Now.AddMinutes(-5), "Gpu", CrashKind.Crash));
        Assert.Equal(CrashKind.Crash, UnsentCrashStore.Find(300).Kind);
        // AddFromJournal returns the entry the store ends up with, here the stored hang, not the
        // incoming crash.
        Assert.Equal(CrashKind.Hang, UnsentCrashStore.AddFromJournal(new UnsentCrash(100, Now, "x")).Kind);

        UnsentCrashStore.MarkSent(new[] { 100 });
        Assert.Null(UnsentCrashStore.Find(100));
    }

    [Fact]
    public void Hang_dump_is_written_where_and_as_the_crash_report_looks_for_it()
    {
        // The overrides replace the real dump write, the debugger check and the free-space check,
        // so OnStall can be driven by numbers alone.
        var writer = new HangDumpWriter(_dir, 4242)
        {
            WriteOverride = path => { File.WriteAllText(path, "dump"); return true; },
            DebuggerAttached = () => false,
            FreeSpaceOverride = _ => long.MaxValue,
        };
        // A stall just under the threshold writes nothing.
        Assert.Null(writer.OnStall(HangDumpWriter.StallThresholdMs - 1, Now));
        string dump = writer.OnStall(HangDumpWriter.StallThresholdMs, Now);

        Assert.NotNull(dump);
        // The dump must be found by process id in the same folder, so writer and reader agree on
        // the name and location.
        Assert.Equal(dump, CrashDumpStorage.FindProcessDump(4242, new[] { _dir }));
        // A longer stall in the same episode writes no second dump.
        Assert.Null(writer.OnStall(HangDumpWriter.StallThresholdMs * 2, Now));
    }
}
