// Stand-in for the remote-support hub server: its HTTP endpoints and the agent WebSocket.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SupportHub;

public static class HubEndpoints
{
    private const int MaxMessageBytes = 4 * 1024 * 1024;

    public static void Map(WebApplication app, HubState state)
    {
        // ---- the client's side (HubClient)
        app.MapGet("/api/probe", () => state.Unavailable
            ? Results.Json(new JsonObject { ["ok"] = false }, statusCode: 503)
            : Results.Json(new JsonObject { ["ok"] = true }));

        app.MapGet("/api/status", (string? session) => Results.Json(new JsonObject
        {
            ["enabled"] = state.Enabled,
            ["progress"] = session is not null && state.Sessions.TryGetValue(session, out var s) && s.Live
                ? (s.Agent is null ? "waiting for the agent" : "connected") : "",
            ["queuePosition"] = 0,
            ["message"] = state.Enabled ? "" : "support is switched off",
        }));

        app.MapPost("/api/sessions", async (HttpRequest request) =>
        {
            if (!state.Enabled) return Error(403, "support is switched off");
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var s = state.Create(body);
            return Results.Json(new JsonObject
            {
                ["id"] = s.Id, ["code"] = s.Code, ["token"] = s.Token, ["wsPath"] = s.WsPath,
                ["expiresAt"] = s.ExpiresAt.ToString("O"), ["telegramUrl"] = null, ["automatic"] = s.Automatic,
            });
        });

        app.MapDelete("/api/sessions/{id}", (string id, HttpRequest request) =>
            WithSession(state, id, request, s => { End(s, "client"); return Results.NoContent(); }));

        app.MapGet("/api/sessions/{id}/messages", (string id, long? after, HttpRequest request) =>
            WithSession(state, id, request, s =>
            {
                var messages = new JsonArray();
                lock (s.Messages)
                    foreach (var m in s.Messages.Where(m => m.Id > (after ?? 0)))
                        messages.Add(m.ToJson());
                return Results.Json(new JsonObject { ["messages"] = messages, ["status"] = ChatStatus(s) });
            }));

        app.MapPost("/api/sessions/{id}/messages", async (string id, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            return WithSession(state, id, request, s =>
            {
                var text = ((string?)body["text"] ?? "").Trim();
                if (text.Length == 0) return Error(400, "empty message");
                if (!s.Live) return Error(409, "session ended");
                var message = new HubState.Message { Id = state.NextMessageId(), Role = "customer", Author = (string?)s.Request["contact"] ?? "client", Text = text };
                lock (s.Messages) { s.Messages.Add(message); s.ReplyCancelled = false; }
                return Results.Json(message.ToJson());
            });
        });

        app.MapPost("/api/sessions/{id}/cancel", (string id, HttpRequest request) =>
            WithSession(state, id, request, s =>
            {
                bool pending;
                lock (s.Messages)
                {
                    pending = !s.ReplyCancelled && (s.Messages.LastOrDefault()?.Role == "customer" || s.Messages.Any(m => !m.Done));
                    foreach (var m in s.Messages.Where(m => !m.Done)) m.Done = true;
                    s.ReplyCancelled = true;
                }
                return Results.Json(new JsonObject { ["cancelled"] = pending });
            }));

        app.MapPost("/api/sessions/{id}/files", async (string id, HttpRequest request) =>
        {
            if (!Authorized(state, id, request, out var s)) return Results.Unauthorized();
            var (file, fields) = await ReadUploadAsync(request);
            if (file is null) return Error(400, "no file");
            var stored = new HubState.StoredFile(Guid.NewGuid().ToString("N")[..12], s!.Code, file.Value.Name,
                (string?)fields["kind"] ?? "attachment", file.Value.Mime, file.Value.Content, fields);
            lock (s.Files) s.Files.Add(stored);
            return Results.Json(new JsonObject { ["fileId"] = stored.FileId, ["code"] = stored.Code, ["bytes"] = stored.Content.Length });
        });

        app.MapPost("/api/bundles", async (HttpRequest request) =>
        {
            if (!state.Enabled) return Error(403, "support is switched off");
            var (file, fields) = await ReadUploadAsync(request);
            if (string.IsNullOrWhiteSpace((string?)fields["license"])) return Error(403, "a licence is required");
            if (file is null) return Error(400, "no file");
            var code = state.NextCode();
            state.Bundles[code] = new HubState.StoredFile(code, code, file.Value.Name, "bundle", file.Value.Mime, file.Value.Content, fields);
            var url = $"{request.Scheme}://{request.Host}/bundles/{code}";
            return Results.Json(new JsonObject { ["code"] = code, ["url"] = url });
        });

        app.Map("/agent/{id}", async (string id, HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            if (!Authorized(state, id, context.Request, out var s) || !s!.Live) { context.Response.StatusCode = 401; return; }
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            s.Agent = ws;
            try { await AgentLoopAsync(s, ws, context.RequestAborted); }
            finally { if (s.Agent == ws) s.Agent = null; }
        });

        // ---- the operator's side (people with the hub's own tools, and tests)
        app.MapGet("/bundles/{code}", (string code) => state.Bundles.TryGetValue(code, out var b)
            ? Results.File(b.Content, b.Mime, b.Name) : Results.NotFound());

        app.MapPost("/api/operator/state", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            state.Enabled = (bool?)body["enabled"] ?? state.Enabled;
            state.Unavailable = (bool?)body["unavailable"] ?? state.Unavailable;
            return Results.Json(new JsonObject { ["enabled"] = state.Enabled, ["unavailable"] = state.Unavailable });
        });

        app.MapGet("/api/operator/sessions/{id}", (string id) => !state.Sessions.TryGetValue(id, out var s) ? Results.NotFound() : Results.Json(new JsonObject
        {
            ["code"] = s.Code, ["live"] = s.Live, ["connected"] = s.Agent is not null, ["endReason"] = s.EndReason,
            ["permissions"] = s.Permissions, ["manifest"] = s.Manifest?.DeepClone(),
            ["notes"] = new JsonArray(s.Notes.ToArray().Select(n => (JsonNode?)n).ToArray()),
            ["results"] = new JsonArray(s.Results.ToArray().Select(r => r.DeepClone()).ToArray()),
            ["files"] = new JsonArray(s.Files.ToArray().Select(f => (JsonNode?)new JsonObject
                { ["fileId"] = f.FileId, ["name"] = f.Name, ["kind"] = f.Kind, ["mime"] = f.Mime, ["bytes"] = f.Content.Length }).ToArray()),
        }));

        app.MapGet("/api/operator/sessions/{id}/files/{fileId}", (string id, string fileId) =>
            state.Sessions.TryGetValue(id, out var s) && s.Files.ToArray().FirstOrDefault(f => f.FileId == fileId) is { } f
                ? Results.File(f.Content, f.Mime, f.Name) : Results.NotFound());

        app.MapPost("/api/operator/sessions/{id}/reply", async (string id, HttpRequest request) =>
        {
            if (!state.Sessions.TryGetValue(id, out var s)) return Results.NotFound();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var message = new HubState.Message
            {
                Id = state.NextMessageId(), Role = (string?)body["role"] ?? "operator", Author = (string?)body["author"] ?? "operator",
                Text = (string?)body["text"] ?? "", Done = (bool?)body["done"] ?? true,
            };
            lock (s.Messages) s.Messages.Add(message);
            return Results.Json(message.ToJson());
        });

        app.MapPost("/api/operator/sessions/{id}/call", async (string id, HttpRequest request) =>
        {
            if (!state.Sessions.TryGetValue(id, out var s)) return Results.NotFound();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var ws = s.Agent;
            if (ws is null) return Error(409, "the agent is not connected");
            var callId = Guid.NewGuid().ToString("N")[..8];
            var pending = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            s.PendingCalls[callId] = pending;
            try
            {
                await SendAsync(s, ws, new JsonObject
                {
                    ["t"] = "call", ["id"] = callId, ["tool"] = (string?)body["tool"] ?? "", ["args"] = body["args"]?.DeepClone() ?? new JsonObject(),
                }, request.HttpContext.RequestAborted);
                var wait = TimeSpan.FromSeconds((double?)body["timeoutSeconds"] ?? 360);
                return Results.Json(await pending.Task.WaitAsync(wait, request.HttpContext.RequestAborted));
            }
            catch (TimeoutException) { return Error(504, "no result from the agent"); }
            finally { s.PendingCalls.TryRemove(callId, out _); }
        });

        app.MapPost("/api/operator/sessions/{id}/end", async (string id, HttpRequest request) =>
        {
            if (!state.Sessions.TryGetValue(id, out var s)) return Results.NotFound();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var reason = (string?)body["reason"] ?? "operator";
            End(s, reason);
            if (s.Agent is { State: WebSocketState.Open } ws)
                await SendAsync(s, ws, new JsonObject { ["t"] = "end", ["reason"] = reason }, request.HttpContext.RequestAborted);
            return Results.NoContent();
        });
    }

    private static async Task AgentLoopAsync(HubState.Session s, WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                try { r = await ws.ReceiveAsync(buffer, ct); }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException) { return; }
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { }
                    return;
                }
                ms.Write(buffer, 0, r.Count);
                if (ms.Length > MaxMessageBytes)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too large", CancellationToken.None);
                    return;
                }
            } while (!r.EndOfMessage);

            JsonObject? m;
            try { m = JsonNode.Parse(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length)) as JsonObject; }
            catch (Exception) { continue; }
            if (m is null) continue;

            switch ((string?)m["t"])
            {
                case "hello":
                    s.Manifest = m["manifest"]?.DeepClone();
                    break;
                case "result":
                    lock (s.Results) s.Results.Add(m);
                    if (s.PendingCalls.TryGetValue((string?)m["id"] ?? "", out var pending)) pending.TrySetResult(m);
                    break;
                case "note":
                    lock (s.Notes) s.Notes.Add((string?)m["text"] ?? "");
                    break;
                case "permissions":
                    s.Permissions = (string?)m["mode"] ?? "";
                    break;
                case "end":
                    End(s, (string?)m["reason"] is { Length: > 0 } reason ? reason : "client");
                    break;
            }
        }
    }

    private static void End(HubState.Session s, string reason)
    {
        if (s.Ended) return;
        s.Ended = true;
        s.EndReason = reason;
        foreach (var pending in s.PendingCalls.Values) pending.TrySetResult(new JsonObject { ["ok"] = false, ["error"] = "session ended" });
    }

    private static JsonObject ChatStatus(HubState.Session s)
    {
        string state;
        lock (s.Messages)
            state = !s.Live ? "ended"
                : s.ReplyCancelled ? ""
                : s.Messages.Any(m => !m.Done) ? "writing"
                : s.Messages.LastOrDefault()?.Role == "customer" ? (s.Automatic ? "analyzing" : "queued")
                : "";
        return new JsonObject
        {
            ["live"] = s.Live, ["automatic"] = s.Automatic, ["state"] = state, ["queuePosition"] = 0, ["endReason"] = s.EndReason,
        };
    }

    private static async Task SendAsync(HubState.Session s, WebSocket ws, JsonObject message, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await s.SendLock.WaitAsync(ct);
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { s.SendLock.Release(); }
    }

    private static IResult WithSession(HubState state, string id, HttpRequest request, Func<HubState.Session, IResult> action)
        => Authorized(state, id, request, out var s) ? action(s!) : Results.Unauthorized();

    /// <summary>The session exists and the request carries its token as "Authorization: Bearer …".</summary>
    private static bool Authorized(HubState state, string id, HttpRequest request, out HubState.Session? session)
    {
        session = null;
        if (!state.Sessions.TryGetValue(id, out var s)) return false;
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(header[7..]), Encoding.UTF8.GetBytes(s.Token))) return false;
        session = s;
        return true;
    }

    private static async Task<((string Name, string Mime, byte[] Content)? File, JsonObject Fields)> ReadUploadAsync(HttpRequest request)
    {
        var fields = new JsonObject();
        if (!request.HasFormContentType) return (null, fields);
        var form = await request.ReadFormAsync();
        foreach (var (key, value) in form) fields[key] = value.ToString();
        var file = form.Files.GetFile("file");
        if (file is null) return (null, fields);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return ((file.FileName, file.ContentType ?? "application/octet-stream", ms.ToArray()), fields);
    }

    private static IResult Error(int status, string message)
        => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
}
