/*
 * Builds a zip of diagnostics made of JSON answers from remote-support tools, system query
 * results, log files (whole tails, or only the lines around crash times) and a README, and can
 * upload it through the hub and return the link. It also estimates each section's compressed size
 * without writing a zip, by compressing the same content with the same Deflate settings into a
 * counting stream. One piece of static state links the two: a normal (non-crash) build with the
 * network scope stores the ArtNet sections' size, and MeasureAsync reports that stored figure.
 * BuildAndSendAsync builds into a temporary file, uploads it and always deletes it afterwards.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Core;
using TorveRia.Support.Tools;
using NLog;
using Prism.Ioc;

namespace TorveRia.Support.Diagnostics
{
    // Пакет диагностики: zip из ответов инструментов удалённой поддержки в JSON-разделах
    // + сведения о системе + файлы логов.
    public static class DiagnosticsBundle
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // Вместить один огромный лог-файл целиком нельзя; берём его хвост (в нём свежее всего)
        public const long MaxLogFileBytes = 5L * 1024 * 1024;
        // В пакет идут самые свежие по времени записи лог-файлы
        public const int MaxLogFiles = 12;

        // Слушание живого ArtNet для пакета при сбое (без сбоя — 10 с)
        public const int CrashArtNetListenSeconds = 2;
        /// <summary>
        /// Stays -1 until a normal build with the network scope has run; access goes through
        /// Interlocked so the 64-bit value is never read half-written across threads.
        /// </summary>
        private static long _lastArtNetBytes = -1;
        public static long LastArtNetBytes
            => Interlocked.Read(ref _lastArtNetBytes);

        // Пакет → загрузка на сервер поддержки → ссылка на него.
        public static async Task<RemoteBundleResult> BuildAndSendAsync(RemoteToolRegistry tools, HubClient hub, IContainerProvider services,
            string? contact, string note, IProgress<string>? progress, CancellationToken ct)
        {
            // The temporary zip is removed in the finally block whether the upload succeeds or
            // not.
            var tmp = Path.Combine(Path.GetTempPath(), $"ls-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            try
            {
                // Credentials are fetched before the status check; a failure here is caught below
                // and becomes a failed result.
                var credentials = RemoteLicenseCredentials.Get(services);
                // Only Enabled == true continues; false or null throws, and the catch turns that
                // into a failed result carrying this message.
                if (((await hub.GetStatusAsync(null, ct)).Item1).Enabled != true)
                {
                    throw new InvalidOperationException("Удалённая поддержка выключена.");
                }
                await BuildAsync(tmp, tools, services, progress, ct);
                progress?.Report("отправка на сервер поддержки…");
                // The size is taken from the finished file before upload and returned with the
                // link.
                var size = new FileInfo(tmp).Length;
                await using var fs = File.OpenRead(tmp);
                var clientInfo = RemoteClientInfo.Build(services).ToJsonString(JsonOut.Options);
                // The second element of the upload result is used as the link.
                var url = (await hub.UploadBundleAsync(fs, Path.GetFileName(tmp), contact, note, clientInfo, ct, credentials)).Item2;
                return new RemoteBundleResult(true, url, null, size);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown above; any other failure is logged and reported as
                // (false, no link, message, 0).
                Log.Warn(ex, "Diagnostics bundle failed");
                return new RemoteBundleResult(false, null, ex.Message, 0L);
            }
            finally
            {
                // Errors while deleting are swallowed so they cannot replace the result already
                // being returned.
                try { File.Delete(tmp); } catch (Exception) { }
            }
        }

        // scopes — какие разделы собирать (не задан — все); extra — коллбэк в открытый архив
        // после всех разделов; crashTimesUtc — сроки сбоев, по которым выбираются строки логов
        public static async Task BuildAsync(string zipPath, RemoteToolRegistry tools, IContainerProvider services,
            IProgress<string>? progress, CancellationToken ct, IReadOnlyCollection<string>? scopes = null, Func<ZipArchive, Task>? extra = null,
            IReadOnlyList<DateTime>? crashTimesUtc = null, Action<double>? logsProgress = null)
        {
            // With scopes, the registry is narrowed to tools.For(scopes); the tool sections below
            // are still written, and a tool left out yields an error JSON from ToolTextAsync
            // instead of a missing entry.
            if (scopes is not null)
            {
                tools = new RemoteToolRegistry(tools.For(scopes));
            }
            // InScope gates only the system section, the ArtNet size cache and the logs; null
            // scopes means everything.
            bool InScope(string scope)
                => scopes is null || scopes.Contains(scope);
            var ctx = new RemoteToolContext(services);
            // The archive is finalised when it is disposed at the end of this method, so extra
            // below still writes into the open archive.
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            // Один инструмент = один раздел; возвращает deflate-размер раздела
            async Task<long> AddToolAsync(string entry, string toolName, JsonElement args)
            {
                progress?.Report(entry);
                var text = await ToolTextAsync(tools, toolName, args, ctx, ct);
                await WriteAsync(zip, entry, text, ct);
                // The size returned is obtained by compressing the UTF-8 text again with the same
                // settings, not by reading it back from the zip.
                return DeflatedLength(Encoding.UTF8.GetBytes(text));
            }
            var empty = JsonDocument.Parse("{}").RootElement;
            await AddToolAsync("app_info.json", "app.info", empty);
            await AddToolAsync("app_state.json", "app.state", empty);
            await AddToolAsync("project.json", "project.summary", empty);
            await AddToolAsync("settings.json", "settings.read", empty);
            // Each system query that fails becomes {"error": message} in its own entry; only
            // cancellation stops the build.
            foreach (var kind in InScope("system") ? SystemQueryTool.Kinds : Array.Empty<string>())
            {
                progress?.Report("system/" + kind);
                JsonNode body;
                try { body = await SystemQueryTool.QueryAsync(kind, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { body = new JsonObject { ["error"] = e.Message }; }
                await WriteAsync(zip, "system/" + kind + ".json", SystemQueryTool.ToText(body), ct);
            }
            // Crash mode means at least one crash time; null or an empty list gives a normal
            // build.
            var crashLogs = crashTimesUtc is { Count: > 0 };
            var seconds = crashLogs ? CrashArtNetListenSeconds : 10;
            // Example: in crash mode the arguments are {"seconds":2}, otherwise {"seconds":10}.
            var conn = await AddToolAsync("artnet_listen.json", "artnet.listen", JsonDocument.Parse($"{{\"seconds\":{seconds}}}").RootElement);
            var devices = await AddToolAsync("players.json", "players.status", empty);
            // The ArtNet figure is the sum of the listen and player-status sections.
            var artBytes = conn + devices;
            // The cache is updated only after a full 10-second listen, so MeasureAsync's "artnet"
            // value always comes from a normal build.
            if (InScope("network") && !crashLogs)
            {
                Interlocked.Exchange(ref _lastArtNetBytes, artBytes);
            }
            if (InScope("logs"))
            {
                if (crashLogs)
                {
                    // crashTimesUtc is non-null here because crashLogs is true only when it has
                    // entries.
                    await AddCrashLogsAsync(zip, crashTimesUtc!, progress, logsProgress, ct);
                }
                else
                {
                    await AddLogsAsync(zip, progress, ct);
                }
            }
            // The README text describes the log section differently in crash and normal mode.
            await WriteAsync(zip, "README.txt",
                "Пакет диагностики LightStream. JSON-разделы — ответы инструментов удалённой поддержки (app.info, app.state, project.summary, settings.read, system.query, artnet.listen, players.status); "
                + (crashLogs
                    ? "logs/ — строки всех логов за час до сбоя и две минуты после (по времени в строках; файл без времени — хвостом 5 МБ), вместе не больше 15 МБ — самые свежие, что старше, отрезано. "
                    : "logs/ — файлы из папки логов (большие обрезаны хвостом 5 МБ). ")
                + "Секреты из настроек убраны.\n", ct);
            // extra runs last, after the README, so it can add entries but its own content is not
            // covered by the README.
            if (extra is not null)
            {
                await extra(zip);
            }
        }

        // Содержимое отчёта о сбое: сведения о системе и строки логов вокруг сроков сбоя
        public static async Task AddCrashContentAsync(ZipArchive zip, IReadOnlyList<DateTime> crashTimesUtc, IProgress<string>? progress, Action<double>? logsProgress, CancellationToken ct)
        {
            // Writes into an archive the caller owns and keeps open: no tool sections, only system
            // queries, crash-window logs and a README.
            foreach (var kind in SystemQueryTool.Kinds)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report("system/" + kind);
                JsonNode body;
                try { body = await SystemQueryTool.QueryAsync(kind, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { body = new JsonObject { ["error"] = e.Message }; }
                await WriteAsync(zip, "system/" + kind + ".json", SystemQueryTool.ToText(body), ct);
            }
            // With no crash times, no logs/ entries are written, but the README is still added.
            if (crashTimesUtc.Count > 0)
            {
                await AddCrashLogsAsync(zip, crashTimesUtc, progress, logsProgress, ct);
            }
            // The minute count in the README comes from CrashLogWindow.Before, so it follows any
            // change there.
            await WriteAsync(zip, "README.txt",
                "Отчёт о сбое LightStream — только то, что снято в момент сбоя. crashes/<pid>/ — crash.txt, дамп процесса (7z), состояние программы и проекта на момент сбоя (если успели снять); system/ — сведения о системе; logs/ — строки всех логов от "
                + ((int)CrashLogWindow.Before.TotalMinutes).ToString()
                + " мин до сбоя и до конца записи (по времени в строках), вместе не больше 15 МБ.\n", ct);
        }

        // Сколько места займёт каждый раздел в пакете: deflate-размеры ответов тех же инструментов
        public static async Task<IReadOnlyDictionary<string, long>> MeasureAsync(RemoteToolRegistry tools, IContainerProvider services, CancellationToken ct)
        {
            // Returns the keys logs, project, settings, system and artnet, each a Deflate size in
            // bytes.
            var ctx = new RemoteToolContext(services);
            var empty = JsonDocument.Parse("{}").RootElement;
            async Task<long> Part(string toolName)
                => DeflatedLength(Encoding.UTF8.GetBytes(await ToolTextAsync(tools, toolName, empty, ctx, ct)));
            var result = new Dictionary<string, long>();
            // Logs are measured as in a normal build: the selected files, each cut to its last 5
            // MB.
            result["logs"] = LogsBytes();
            // "project" combines three tools, matching app_info.json, app_state.json and
            // project.json in the bundle; the calls run one after another.
            result["project"] = await Part("app.info") + await Part("app.state")
                + await Part("project.summary");
            result["settings"] = await Part("settings.read");
            long system = 0;
            foreach (var kind in SystemQueryTool.Kinds)
            {
                JsonNode body;
                try { body = await SystemQueryTool.QueryAsync(kind, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { body = new JsonObject { ["error"] = e.Message }; }
                // Failed queries are measured as their error JSON, as they would appear in the
                // bundle.
                system += DeflatedLength(Encoding.UTF8.GetBytes(SystemQueryTool.ToText(body)));
            }
            result["system"] = system;
            // ArtNet is not listened to here; the cached value from the last normal build is
            // reported, or -1 if there was none.
            result["artnet"] = LastArtNetBytes;
            return result;
        }

        // Ответ инструмента ровно того вида, что уходит в пакет
        internal static async Task<string> ToolTextAsync(RemoteToolRegistry tools, string toolName, JsonElement args, RemoteToolContext ctx, CancellationToken ct)
        {
            // The tool is found by exact name; the first match is used.
            var tool = tools.All.FirstOrDefault(t => t.Name == toolName);
            // Any exception except cancellation becomes {"error": message}, with the message
            // escaped by the JSON serializer.
            try
            {
                if (tool is null)
                {
                    return "{\"error\":\"нет инструмента " + toolName + "\"}";
                }
                var result = await tool.InvokeAsync(args, ctx, ct);
                // JSON answers are parsed and reformatted with SystemQueryTool.ToText so every
                // section has the same layout; other MIME types, or JSON content that parses to
                // null, are kept as the raw text.
                var body = result.Mime == "application/json" ? JsonNode.Parse(result.Content) : null;
                return body is not null ? SystemQueryTool.ToText(body) : result.Content;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { return "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}"; }
        }

        // Лог-файлы, что войдут в пакет: самые свежие, без архивов отчётов и папки reports
        public static IReadOnlyList<FileInfo> SelectLogFiles()
        {
            // Searches all subfolders, skips ls-report-*.zip and anything under reports/, and
            // keeps the 12 newest by last write time; a missing folder gives an empty list.
            var dir = RemotePaths.LogsDir();
            return !Directory.Exists(dir)
                ? Array.Empty<FileInfo>()
                : Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(p => !IsReportArchive(p) && !IsInReportsDir(dir, p))
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(MaxLogFiles)
                    .ToList();
        }

        // Deflate-размер раздела логов
        public static long LogsBytes()
        {
            // Example: an 8 MB file is read from 3 MB onwards, so 5 MB is compressed; a file that
            // fails is skipped, and a failure in the listing returns the total counted so far.
            long total = 0;
            try
            {
                foreach (var f in SelectLogFiles())
                {
                    try
                    {
                        using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        if (fs.Length > MaxLogFileBytes)
                        {
                            fs.Seek(fs.Length - MaxLogFileBytes, SeekOrigin.Begin);
                        }
                        total += DeflatedLength(fs);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return total;
        }

        // Deflate-размер данных — тем же кодировщиком, что пишет пакет (CompressionLevel.Optimal)
        public static long DeflatedLength(byte[] data)
        {
            using var src = new MemoryStream(data, false);
            return DeflatedLength(src);
        }

        // Тем же кодировщиком, что пишет пакет, без буферного копирования данных
        public static long DeflatedLength(Stream source)
        {
            // Compresses from the stream's current position, so seeking first limits the
            // measurement to a tail.
            var counter = new CountingStream();
            // The final Deflate block is written only when the compressor is disposed, so Count is
            // read after the using block; leaveOpen keeps the counter usable.
            using (var deflate = new DeflateStream(counter, CompressionLevel.Optimal, leaveOpen: true))
            {
                source.CopyTo(deflate);
            }
            return counter.Count;
        }

        /// <summary>
        /// The prefix test uses the file name, the ".zip" test the whole path.
        /// </summary>
        public static bool IsReportArchive(string fileName)
            => Path.GetFileName(fileName).StartsWith("ls-report-", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Backslashes are turned into '/' so a Windows relative path such as "reports\x.txt"
        /// matches "reports/".
        /// </summary>
        public static bool IsInReportsDir(string logsDir, string path)
            => Path.GetRelativePath(logsDir, path).Replace('\\', '/').StartsWith("reports/", StringComparison.OrdinalIgnoreCase);

        private static async Task AddLogsAsync(ZipArchive zip, IProgress<string>? progress, CancellationToken ct)
        {
            var dir = RemotePaths.LogsDir();
            foreach (var f in SelectLogFiles())
            {
                ct.ThrowIfCancellationRequested();
                // The entry name repeats the path relative to the logs folder with forward
                // slashes, under logs/.
                var rel = Path.GetRelativePath(dir, f.FullName).Replace('\\', '/');
                progress?.Report("logs/" + rel);
                try
                {
                    // The entry is created before the file is opened; if opening fails, that empty
                    // entry stays and an .error.txt entry with the message is added beside it.
                    var entry = zip.CreateEntry("logs/" + rel, CompressionLevel.Optimal);
                    await using var es = entry.Open();
                    // ReadWrite and Delete sharing lets the file be read while another writer
                    // still holds it open.
                    await using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    if (fs.Length > MaxLogFileBytes)
                    {
                        fs.Seek(fs.Length - MaxLogFileBytes, SeekOrigin.Begin); // хвост: в нём свежее всего
                    }
                    await fs.CopyToAsync(es, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { await WriteAsync(zip, "logs/" + rel + ".error.txt", e.Message, ct); }
            }
        }

        /// <summary>
        /// Same filter as SelectLogFiles, but with no limit on count and no ordering; the
        /// crash-window code does the selection.
        /// </summary>
        private static IEnumerable<FileInfo> AllLogFiles(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return Enumerable.Empty<FileInfo>();
            }
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Where(p => !IsReportArchive(p) && !IsInReportsDir(dir, p))
                .Select(p => new FileInfo(p));
        }

        public static IReadOnlyList<FileInfo> SelectCrashLogFiles(IReadOnlyList<DateTime> crashTimesUtc)
            => CrashLogWindow.SelectFiles(AllLogFiles(RemotePaths.LogsDir()), CrashLogWindow.WindowsOf(crashTimesUtc));

        // Строки логов вокруг сроков сбоя, самые свежие файлы первыми, вместе не больше 15 МБ
        private static async Task AddCrashLogsAsync(ZipArchive zip, IReadOnlyList<DateTime> crashTimesUtc, IProgress<string>? progress, Action<double>? fraction, CancellationToken ct)
        {
            var dir = RemotePaths.LogsDir();
            var windows = CrashLogWindow.WindowsOf(crashTimesUtc);
            // from and to span all crash windows and are used only for files with no timestamps;
            // at least one window is required.
            var from = windows.Min(w => w.Item1);
            var to = windows.Max(w => w.Item2);
            var files = CrashLogWindow.SelectFiles(AllLogFiles(dir), windows)
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();
            long total = 0;
            long done = 0;
            foreach (var f in files)
            {
                // Each file counts as at least 1 byte, so empty or vanished files still move the
                // progress fraction forward.
                total += Math.Max(1, SafeLength(f));
            }
            // A 15 MB budget of uncompressed bytes is shared by all files, and the newest files
            // are served first.
            var remaining = 15L * 1024 * 1024;
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var length = Math.Max(1L, SafeLength(f));
                // Once the budget is spent, the remaining files only advance progress and add
                // nothing.
                if (remaining <= 0)
                {
                    done += length;
                    fraction?.Invoke(total > 0 ? (double)done / total : 1);
                    continue;
                }
                var rel = Path.GetRelativePath(dir, f.FullName).Replace('\\', '/');
                progress?.Report("logs/" + rel);
                try
                {
                    await using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Extract receives the remaining budget as its limit; a null result means the
                    // file had no usable timestamped lines.
                    var picked = CrashLogWindow.Extract(fs, f.CreationTime, windows, remaining);
                    if (picked is null)
                    {
                        // Файл без времени в строках: берём хвост, только если он писался в окне сбоя
                        if (f.LastWriteTime < from || f.LastWriteTime > to)
                        {
                            continue;
                        }
                        // Example: with 2 MB of budget left only the last 2 MB are read; with 20
                        // MB left, the last 5 MB.
                        var chunk = Math.Min(MaxLogFileBytes, remaining);
                        fs.Seek(Math.Max(0, fs.Length - chunk), SeekOrigin.Begin);
                        var buffer = new byte[(int)Math.Min(chunk, fs.Length)];
                        var read = 0;
                        // ReadAsync may return fewer bytes than asked, so reading repeats until
                        // the buffer is full or the file ends.
                        while (read < buffer.Length)
                        {
                            var n = await fs.ReadAsync(buffer.AsMemory(read), ct);
                            if (n <= 0)
                            {
                                break;
                            }
                            read += n;
                        }
                        // After a short read only the bytes actually read are kept.
                        picked = read == buffer.Length ? buffer : buffer.AsSpan(0, read).ToArray();
                    }
                    // Both the extracted lines and the raw tail are limited again to the remaining
                    // budget by CrashLogWindow.TailLines.
                    picked = CrashLogWindow.TailLines(picked, remaining);
                    // If nothing remains, no entry is created for this file.
                    if (picked.Length == 0)
                    {
                        continue;
                    }
                    // The budget shrinks by the uncompressed size of what is written.
                    remaining -= picked.Length;
                    var entry = zip.CreateEntry("logs/" + rel, CompressionLevel.Optimal);
                    await using (var es = entry.Open())
                    {
                        await es.WriteAsync(picked, ct);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { await WriteAsync(zip, "logs/" + rel + ".error.txt", e.Message, ct); }
                finally
                {
                    // The finally block also runs on the continue statements above, so skipped
                    // files still advance progress, which is capped at 1.
                    done += length;
                    fraction?.Invoke(total > 0 ? Math.Min(1, (double)done / total) : 1);
                }
            }
            fraction?.Invoke(1);
        }

        /// <summary>
        /// Refresh re-reads the size because the file may have grown since it was listed; a
        /// vanished file or an error counts as 0.
        /// </summary>
        private static long SafeLength(FileInfo f)
        {
            try
            {
                f.Refresh();
                return f.Exists ? f.Length : 0L;
            }
            catch (Exception)
            {
                return 0L;
            }
        }

        /// <summary>
        /// Text is written as UTF-8 without a byte-order mark, since GetBytes does not emit one.
        /// </summary>
        private static async Task WriteAsync(ZipArchive zip, string entryName, string text, CancellationToken ct)
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            await using var s = entry.Open();
            var bytes = Encoding.UTF8.GetBytes(text);
            await s.WriteAsync(bytes, ct);
        }

        // Считающий записанное поток: ничего не хранит, помнит только объём
        private sealed class CountingStream : Stream
        {
            /// <summary>
            /// Count grows with every write, and Length and Position report it; reading, seeking
            /// and resizing are not supported.
            /// </summary>
            public long Count { get; private set; }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => this.Count;
            public override long Position { get => this.Count; set => throw new NotSupportedException(); }
            public override void Flush()
            {
            }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => this.Count += count;

            public override void Write(ReadOnlySpan<byte> buffer)
                => this.Count += buffer.Length;
        }
    }
}
