/*
 * Bridges one authenticated WebSocket connection to a scene view session. HandleAsync accepts the
 * socket and sends a hello message, then runs a send loop and a receive loop at the same time
 * until either one ends. The two loops share a one-slot semaphore: the send loop takes the slot
 * before requesting each frame, and Dispatch in the receive loop frees it when an "ack" message
 * arrives. Both loops also share a linked cancellation source, so ending one stops the other
 * before the socket is closed and the session disposed.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web;

/// <summary>
/// Serves one browser's scene view over a WebSocket. One socket is one
/// <see cref="IWebSceneViewSession"/>.
///
/// <para>Wire protocol:</para>
/// <list type="bullet">
/// <item><b>server -> client:</b> JSON text messages (hello / unavailable / pose) and
/// binary frames. Every binary frame starts with an 8-byte header — one kind byte
/// (2 = codec config), one key-frame flag byte, two unused bytes, four little-endian
/// bytes of frame number — followed by the payload in the same WebSocket message.</item>
/// <item><b>client -> server:</b> JSON text messages — viewport size, pointer-drag
/// orbit/look/pan, wheel zoom, fly input, view source, codec, quality, preset
/// selection, explicit camera poses, and the frame acknowledgement.</item>
/// </list>
///
/// <para>Flow control: the server never sends a frame until the client acknowledged the
/// previous one, so at most one frame is ever in flight and a slow network throttles the
/// render loop instead of buffering frames.</para>
/// </summary>
public sealed class SceneViewWebSocketHandler
{
    public const int HeaderSize = 8;

    private readonly IWebSceneViewService _service;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<SceneViewWebSocketHandler> _logger;

    public SceneViewWebSocketHandler(IWebSceneViewService service, IHostApplicationLifetime lifetime, ILogger<SceneViewWebSocketHandler> logger)
    {
        _service = service;
        _lifetime = lifetime;
        _logger = logger;
    }

    public async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        // Upgrade requests from unauthenticated users are refused before the socket is accepted,
        // so no session is ever opened for them.
        if (context.User?.Identity?.IsAuthenticated != true)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _lifetime.ApplicationStopping);
        // Cancelled when the client disconnects, when the host begins stopping, or when either
        // loop ends, since HandleAsync's finally block and ReceiveLoopAsync's finally block both
        // cancel the source.
        CancellationToken ct = cts.Token;

        // When the service cannot render, the client gets a single unavailable message and the
        // socket is closed without opening a session.
        if (!_service.IsAvailable)
        {
            await SendTextAsync(socket, "{\"t\":\"unavailable\"}", ct);
            await CloseQuietly(socket);
            return;
        }

        using IWebSceneViewSession session = _service.Open();
        await SendTextAsync(socket, HelloJson(), ct);

        using SemaphoreSlim ack = new(1, 1);
        Task sendLoop = SendLoopAsync(socket, session, ack, ct);
        Task receiveLoop = ReceiveLoopAsync(socket, session, ack, cts);
        try
        {
            // Whichever loop finishes first ends the connection, whether through a client close,
            // an oversize message, a send failure or cancellation.
            await Task.WhenAny(sendLoop, receiveLoop);
        }
        finally
        {
            cts.Cancel();
            // Both loops are awaited so that neither still touches the socket or the session when
            // they are disposed; the loops already handle their own exceptions, and anything left
            // over is ignored here.
            try { await Task.WhenAll(sendLoop, receiveLoop); } catch { }
            await CloseQuietly(socket);
        }
    }

    private string HelloJson()
    {
        using MemoryStream ms = new();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream
        // first.
        using (Utf8JsonWriter writer = new(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("t", "hello");
            writer.WriteBoolean("video", _service.IsVideoAvailable);
            writer.WriteString("project", _service.ProjectKey);
            writer.WriteStartArray("presets");
            foreach (WebSceneViewPreset preset in _service.GetPresets())
            {
                writer.WriteStartObject();
                writer.WriteString("id", preset.Id);
                writer.WriteString("title", preset.Title);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private async Task SendLoopAsync(WebSocket socket, IWebSceneViewSession session, SemaphoreSlim ack, CancellationToken ct)
    {
        // Sequence number of the last frame sent, passed to WaitFrameAsync; it is 0 before any
        // frame has been sent.
        long seq = 0;
        WebSceneCameraPose? sentPose = null;
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // Waits until the client has acknowledged the previous frame before asking the
                // session to render another.
                await ack.WaitAsync(ct);
                session.RequestFrame();
                WebSceneFrame? frame = await session.WaitFrameAsync(seq, ct);
                // A null frame from the session ends the send loop, which in turn ends the whole
                // connection in HandleAsync.
                if (frame is null) return;
                seq = frame.Seq;

                // When a frame carries codec initialization data, that data goes first as its own
                // VideoInit message, flagged as a key frame and carrying the same sequence number.
                if (frame.Init is not null)
                    await SendFrameAsync(socket, WebSceneFrameKind.VideoInit, true, frame.Seq, frame.Init, ct);

                await SendFrameAsync(socket, frame.Kind, frame.KeyFrame, frame.Seq, frame.Data, ct);

                // The camera pose is sent as JSON after the frame, and only when it differs from
                // the last pose sent, so an unchanged camera costs no text message.
                if (frame.Pose is { } pose && pose != sentPose)
                {
                    sentPose = pose;
                    await SendTextAsync(socket, PoseJson(pose), ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scene view send loop failed");
        }
    }

    /// <summary>
    /// Builds the server's pose message; the keys x, y, z, tx, ty, tz and fov match the ones
    /// Dispatch reads from a client pose message.
    /// </summary>
    public static string PoseJson(WebSceneCameraPose pose)
    {
        using MemoryStream ms = new();
        using (Utf8JsonWriter writer = new(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("t", "pose");
            writer.WriteNumber("x", pose.X);
            writer.WriteNumber("y", pose.Y);
            writer.WriteNumber("z", pose.Z);
            writer.WriteNumber("tx", pose.TargetX);
            writer.WriteNumber("ty", pose.TargetY);
            writer.WriteNumber("tz", pose.TargetZ);
            writer.WriteNumber("fov", pose.FovY);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Builds the 8-byte header that precedes every binary frame.</summary>
    public static byte[] Header(WebSceneFrameKind kind, bool keyFrame, long seq)
    {
        byte[] header = new byte[HeaderSize];
        header[0] = (byte)kind;
        header[1] = (byte)(keyFrame ? 1 : 0);
        // The cast to uint keeps only the low 32 bits of the sequence number; bytes 2 and 3 keep
        // the zero they got when the array was allocated.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4, 4), (uint)seq);
        return header;
    }

    private static async Task SendFrameAsync(WebSocket socket, WebSceneFrameKind kind, bool keyFrame, long seq, byte[] payload, CancellationToken ct)
    {
        // Header and payload are sent as two fragments of one binary WebSocket message.
        await socket.SendAsync(new ArraySegment<byte>(Header(kind, keyFrame, seq)), WebSocketMessageType.Binary, endOfMessage: false, ct);
        await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, endOfMessage: true, ct);
    }

    private async Task ReceiveLoopAsync(WebSocket socket, IWebSceneViewSession session, SemaphoreSlim ack, CancellationTokenSource cts)
    {
        CancellationToken ct = cts.Token;
        // Receive chunk size; a message larger than this arrives in several ReceiveAsync results
        // and is put back together in ms.
        byte[] buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using MemoryStream ms = new();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A close frame from the client ends the loop, and the finally block then
                    // cancels the send loop as well.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buffer, 0, result.Count);
                    // Once more than 64 KiB have been collected for one message, the loop stops
                    // and the connection is torn down instead of reading further.
                    if (ms.Length > 64 * 1024) return;     // input messages are tiny; anything bigger is garbage
                } while (!result.EndOfMessage);

                // Binary messages from the client are read to their end and then discarded; only
                // text messages are parsed.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                // GetBuffer avoids a copy, but its array can be longer than the data written, so
                // the slice is cut to ms.Length.
                Dispatch(new ReadOnlyMemory<byte>(ms.GetBuffer(), 0, (int)ms.Length), session, ack);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scene view receive loop failed");
        }
        finally
        {
            // Cancelling here wakes the send loop even while it waits for an ack that will no
            // longer come.
            cts.Cancel();
        }
    }

    /// <summary>Parses one inbound JSON message and forwards it to the session.</summary>
    public static void Dispatch(ReadOnlyMemory<byte> json, IWebSceneViewSession session, SemaphoreSlim ack)
    {
        JsonDocument doc;
        // Malformed JSON is dropped without a word, so a bad message never ends the connection.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return; }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            // A message must be an object with a string "t"; anything else is ignored, and so is
            // any "t" value the switch does not list.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("t", out JsonElement typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return;

            switch (typeEl.GetString())
            {
                case "ack":
                    // The slot is freed only while it is taken, so repeated acks cannot put more
                    // than one frame in flight; a SemaphoreFullException from Release is ignored.
                    if (ack.CurrentCount == 0) try { ack.Release(); } catch (SemaphoreFullException) { }
                    break;
                case "size":
                    // Width and height are rounded to whole pixels; missing or non-numeric values
                    // become 0.
                    session.SetViewport(Int(root, "w"), Int(root, "h"));
                    break;
                case "active":
                    // Any number above 0.5 counts as true, so 1 turns interaction on, while 0 or a
                    // missing value turns it off.
                    session.SetInteracting(Num(root, "v") > 0.5);
                    break;
                case "codec":
                    // Any codec string other than "h264" selects JPEG.
                    if (root.TryGetProperty("v", out JsonElement codecEl) && codecEl.ValueKind == JsonValueKind.String)
                        session.SetCodec(codecEl.GetString() == "h264" ? WebSceneCodec.H264 : WebSceneCodec.Jpeg);
                    break;
                case "source":
                    // "map" selects the mapping view; any other string selects the scene.
                    if (root.TryGetProperty("v", out JsonElement sourceEl) && sourceEl.ValueKind == JsonValueKind.String)
                        session.SetSource(sourceEl.GetString() == "map" ? WebSceneSource.Mapping : WebSceneSource.Scene);
                    break;
                case "quality":
                    // Quality names other than "low" and "high" fall back to Medium.
                    if (root.TryGetProperty("v", out JsonElement quality) && quality.ValueKind == JsonValueKind.String)
                        session.SetQuality(quality.GetString() switch
                        {
                            "low" => WebSceneQuality.Low,
                            "high" => WebSceneQuality.High,
                            _ => WebSceneQuality.Medium,
                        });
                    break;
                case "orbit":
                    session.Orbit(Num(root, "dx"), Num(root, "dy"));
                    break;
                case "look":
                    session.Look(Num(root, "dx"), Num(root, "dy"));
                    break;
                case "pan":
                    session.Pan(Num(root, "dx"), Num(root, "dy"));
                    break;
                case "zoom":
                    // A missing or non-numeric factor defaults to 1 rather than 0.
                    session.Zoom(Num(root, "f", 1));
                    break;
                case "fly":
                    // Missing or non-numeric fly components each become 0.
                    session.Fly(Num(root, "f"), Num(root, "r"), Num(root, "u"), Num(root, "dt"));
                    break;
                case "preset":
                    if (root.TryGetProperty("id", out JsonElement preset) && preset.ValueKind == JsonValueKind.String)
                        session.ApplyPreset(preset.GetString() ?? string.Empty);
                    break;
                case "pose":
                    // Missing fields default to NaN rather than 0, so an absent coordinate reaches
                    // the IsValid check as NaN instead of as a plausible 0.
                    WebSceneCameraPose pose = new(Num(root, "x", double.NaN), Num(root, "y", double.NaN), Num(root, "z", double.NaN), Num(root, "tx", double.NaN), Num(root, "ty", double.NaN), Num(root, "tz", double.NaN), Num(root, "fov", double.NaN));
                    if (pose.IsValid) session.SetPose(pose);
                    break;
            }
        }
    }

    private static double Num(JsonElement root, string name, double fallback = 0)
    {
        // Returns the fallback when the property is absent, is not a JSON number or is not finite;
        // for example, {"dx":"5"} gives 0 for dx.
        if (!root.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !double.IsFinite(element.GetDouble()))
            return fallback;
        return element.GetDouble();
    }

    /// <summary>
    /// Uses Math.Round's default midpoint rule, so 799.6 becomes 800 and 2.5 becomes 2.
    /// </summary>
    private static int Int(JsonElement root, string name) => (int)Math.Round(Num(root, name));

    private static Task SendTextAsync(WebSocket socket, string text, CancellationToken ct)
        => socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, endOfMessage: true, ct);

    private static async Task CloseQuietly(WebSocket socket)
    {
        try
        {
            // A close frame is sent only while the socket can still send one; the call passes no
            // token because the connection's token may already be cancelled by now, and any
            // failure is ignored.
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch { }
    }
}
