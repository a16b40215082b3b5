/*
 * Builds one diagnostics zip in a temp file and uploads it through the session context, returning
 * the upload reply. DiagnosticsBundle.BuildAsync produces the zip from the session's tools,
 * services and allowed scopes. The temp file is deleted afterwards whatever happens. The consent
 * text estimates the log size with the same per-file cap and a file limit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;
using TorveRia.Support.Core;
using TorveRia.Support.Diagnostics;

namespace TorveRia.Support.Tools;

/// <summary>Пакет диагностики одним вызовом: zip с ответами read-инструментов по разрешённым областям сеанса и хвостом логов, загруженный на хаб.</summary>
public sealed class DiagnosticsBundleTool : IRemoteTool
{
    public string Name => "diagnostics.bundle";
    public string Description => "Собрать пакет диагностики одним zip и выгрузить на хаб: ответы инструментов чтения по разрешённым областям сеанса (app.info, app.state, project.summary, settings.read, system.query, artnet.listen 10 с, players.status) плюс файлы логов (хвост 5 МБ каждый). Занимает около полминуты. Ответ — fileId и code; читать через remote_file_entries / remote_file_read. Клиент подтверждает выгрузку.";
    public string Scope => "files";
    public RemoteAccessLevel Level => RemoteAccessLevel.Export;
    public JsonObject Schema => JsonOut.Schema();
    public string ConsentDetails(JsonElement args) => $"{RemotePaths.LogsDir()} (логи, ~{LogsSizeKb()} КБ) + разделы: app.info, app.state, project, settings, system, artnet, players";

    public async Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct)
    {
        // A context without a tool set cannot build the bundle, so the call fails at once.
        if (ctx.Tools is null) throw new InvalidOperationException("пакет собирается только в сеансе");

        // The name is unique only to the second, and the file is removed in the finally block.
        var tmp = Path.Combine(Path.GetTempPath(), $"ls-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        try
        {
            await DiagnosticsBundle.BuildAsync(tmp, ctx.Tools, ctx.Services, null, ct, ctx.Scopes);
            var fi = new FileInfo(tmp);
            // The stream is scoped to the try block, so it is closed before the finally deletes
            // the file.
            await using var fs = File.OpenRead(tmp);
            var res = await ctx.UploadAsync(fs, fi.Name, "bundle", "application/zip", ct);
            res["bytes"] = fi.Length;
            // When the session has no scope list, RemoteScopes.All is reported.
            res["scopes"] = JsonOut.Arr(ctx.Scopes ?? RemoteScopes.All);
            return RemoteToolResult.Json(res);
        }
        finally
        {
            // Delete errors are swallowed, so cleanup cannot replace the upload result or the
            // original exception.
            try { File.Delete(tmp); } catch (Exception) { }
        }
    }

    private static long LogsSizeKb()
    {
        try
        {
            var dir = RemotePaths.LogsDir();
            if (!Directory.Exists(dir)) return 0;
            // Each file counts at most 5 MB and only the first 12 enumerated files are summed.
            // E.g. files of 8 MB, 1 MB and 200 KB give 5120 + 1024 + 200 = 6344 KB.
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(p => Math.Min(new FileInfo(p).Length, 5L * 1024 * 1024)).Take(12).Sum() / 1024;
        }
        catch (Exception) { return 0; }
    }
}
