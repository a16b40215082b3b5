/*
 * Talks to the support hub over one HttpClient whose base address always ends in a slash, so
 * relative paths such as "api/sessions" are appended to it. Short calls go through SendAsync,
 * which adds a 20-second ceiling and turns running out of time into HubUnreachableException.
 * Uploads call SendOnceAsync directly, so only the caller's token limits them. SendOnceAsync maps
 * connection failures and 5xx to HubUnreachableException and 4xx to a plain HttpRequestException.
 * Session calls carry the token returned by CreateSessionAsync as a Bearer header. CheckLinkAsync
 * runs name lookup, TCP connect and the HTTP probe in order and stops at the first step that
 * fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces.Remote;

namespace TorveRia.Support.Core;

/// <summary>
/// HTTP-клиент хаба удалённой поддержки: состояние поддержки, сеансы, переписка, выгрузка файлов
/// и адрес агентского WebSocket. Адрес хаба — настройка <see cref="BaseAddressVariable"/>
/// (переменная окружения LS_*, как прочие настройки поддержки); по умолчанию — этот компьютер.
/// </summary>
public sealed class HubClient : IDisposable
{
    /// <summary>Переменная окружения с адресом хаба, например http://127.0.0.1:5380/.</summary>
    public const string BaseAddressVariable = "LS_SUPPORT_HUB_URL";

    /// <summary>
    /// Used when the environment variable is missing, empty or not an absolute URI.
    /// </summary>
    public static readonly Uri DefaultBaseAddress = new("http://127.0.0.1:5380/");

    /// <summary>Выгрузка, по которой столько времени не ушло ни байта, считается оборванной.</summary>
    public static readonly TimeSpan UploadStallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Потолок времени на короткий запрос (состояние, сеанс, переписка).</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;

    public HubClient() : this(ConfiguredBaseAddress()) { }

    // Not public: the container builds HubClient through the public constructor only.

    internal HubClient(Uri baseAddress)
    {
        BaseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");
        // The client's own timeout is turned off, so the default 100 s cannot cut long uploads;
        // short requests get their limit from SendAsync instead.
        _http = new HttpClient { BaseAddress = BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
    }

    public Uri BaseAddress { get; }

    /// <summary>Сеанс, открытый на хабе: код для клиента, ссылка на чат операторов, срок и доступ агента.</summary>
    public sealed record CreatedSession(
        string Id, string Code, string Token, string WsPath, DateTime ExpiresAt, string? TelegramUrl, bool Automatic);

    public static Uri ConfiguredBaseAddress()
    {
        var text = Environment.GetEnvironmentVariable(BaseAddressVariable);
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : DefaultBaseAddress;
    }

    /// <summary>Хаб отвечает? Иначе — <see cref="HubUnreachableException"/>.</summary>
    public async Task ProbeAsync(CancellationToken ct)
    {
        // Nothing is read from the response: reaching this point means a 2xx answer, and every
        // failure has already been thrown by SendAsync.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/probe"), RequestTimeout, ct);
    }

    /// <summary>Включена ли поддержка, что сейчас происходит и какое место в очереди.</summary>
    public async Task<(RemoteSupportAvailability Availability, string Message)> GetStatusAsync(string? sessionId, CancellationToken ct)
    {
        // The id is escaped so characters such as '&' or '#' cannot break the query string.
        var path = sessionId is null ? "api/status" : "api/status?session=" + Uri.EscapeDataString(sessionId);
        var j = await GetJsonAsync(path, null, ct);
        // A missing "enabled" stays null rather than false; a missing progress or message becomes
        // empty text, and a missing queue position becomes 0.
        return (new RemoteSupportAvailability(
                    (bool?)j["enabled"],
                    (string?)j["progress"] ?? "",
                    (int?)j["queuePosition"] ?? 0),
                (string?)j["message"] ?? "");
    }

    /// <summary>Открывает сеанс поддержки.</summary>
    public async Task<CreatedSession> CreateSessionAsync(RemoteSessionOptions options, JsonObject client,
        RemoteLicenseCredentials? credentials, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["contact"] = options.Contact,
            ["note"] = options.Note,
            ["appChat"] = options.AppChat,
            ["scopes"] = JsonOut.Arr(options.Scopes),
            ["ttlMinutes"] = options.TtlMinutes,
            ["permissions"] = options.Permissions,
            ["client"] = client,
        };
        // The license object is sent only when credentials are given; otherwise the field is
        // absent from the body.
        if (credentials is not null)
            body["license"] = new JsonObject { ["license"] = credentials.License, ["productKey"] = credentials.ProductKey };

        // The request is built inside the lambda because SendOnceAsync takes ownership of it and
        // disposes it after sending.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/sessions") { Content = JsonContent(body) }, RequestTimeout, ct);
        var j = await ReadJsonAsync(response, ct);
        // Only the id is required. A missing "expiresAt" parses "" and throws FormatException. A
        // value without an offset is taken as UTC and kept as UTC.
        return new CreatedSession(
            (string?)j["id"] ?? throw new InvalidDataException("хаб не вернул номер сеанса"),
            (string?)j["code"] ?? "",
            (string?)j["token"] ?? "",
            (string?)j["wsPath"] ?? "",
            DateTime.Parse((string?)j["expiresAt"] ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            (string?)j["telegramUrl"],
            (bool?)j["automatic"] ?? false);
    }

    /// <summary>Закрывает сеанс на хабе.</summary>
    public async Task EndSessionAsync(CreatedSession session, CancellationToken ct)
    {
        using var response = await SendAsync(() => Authorized(HttpMethod.Delete, SessionPath(session.Id), session.Token), RequestTimeout, ct);
    }

    /// <summary>Реплики после номера <paramref name="after"/> и состояние переписки.</summary>
    public async Task<(IReadOnlyList<RemoteChatMessage> Messages, RemoteChatStatus Status)> GetMessagesAsync(
        CreatedSession session, long after, CancellationToken ct)
    {
        // The number is formatted with the invariant culture so no group separators reach the URL.
        // A caller polling with the last id it has seen gets only newer messages.
        var j = await GetJsonAsync(SessionPath(session.Id) + "/messages?after=" + after.ToString(CultureInfo.InvariantCulture), session.Token, ct);
        var messages = new List<RemoteChatMessage>();
        // A missing "messages" array gives an empty list, and entries that are not objects are
        // skipped.
        if (j["messages"] is JsonArray arr)
            foreach (var m in arr.OfType<JsonObject>())
                messages.Add(ParseMessage(m));
        var s = j["status"] as JsonObject;
        // A missing "status" object gives RemoteChatStatus.None rather than a status built from
        // defaults.
        var status = s is null
            ? RemoteChatStatus.None
            : new RemoteChatStatus((bool?)s["live"] ?? false, (bool?)s["automatic"] ?? false, (string?)s["state"] ?? "",
                (int?)s["queuePosition"] ?? 0, (string?)s["endReason"] ?? "");
        return (messages, status);
    }

    /// <summary>Реплика клиента в переписку сеанса.</summary>
    public async Task<RemoteChatMessage> SendMessageAsync(CreatedSession session, string text, CancellationToken ct)
    {
        var body = new JsonObject { ["text"] = text };
        using var response = await SendAsync(() =>
        {
            var request = Authorized(HttpMethod.Post, SessionPath(session.Id) + "/messages", session.Token);
            request.Content = JsonContent(body);
            return request;
        }, RequestTimeout, ct);
        return ParseMessage(await ReadJsonAsync(response, ct));
    }

    /// <summary>Кнопка «Стоп»: хаб прекращает текущий ответ. true — было что останавливать.</summary>
    public async Task<bool> CancelReplyAsync(CreatedSession session, CancellationToken ct)
    {
        using var response = await SendAsync(() => Authorized(HttpMethod.Post, SessionPath(session.Id) + "/cancel", session.Token), RequestTimeout, ct);
        // A missing "cancelled" field counts as nothing to stop.
        return (bool?)(await ReadJsonAsync(response, ct))["cancelled"] ?? false;
    }

    /// <summary>Файл в сеанс (вложение, пакет, отчёт). Ответ хаба — fileId и code.</summary>
    public async Task<JsonObject> UploadSessionFileAsync(string sessionId, string token, Stream content, string name,
        string kind, string mime, CancellationToken ct)
    {
        // Uploads skip SendAsync, so no 20-second ceiling applies; a large file may take as long
        // as the caller's token allows.
        var request = Authorized(HttpMethod.Post, SessionPath(sessionId) + "/files", token);
        request.Content = Multipart(content, name, mime, ("kind", kind));
        // Disposing the request in SendOnceAsync also disposes the multipart content and, through
        // StreamContent, the stream that was passed in.
        using var response = await SendOnceAsync(request, ct);
        return await ReadJsonAsync(response, ct);
    }

    /// <summary>Пакет диагностики без сеанса: с контактом, заметкой, сводкой о клиенте и лицензией. Ответ — код пакета и ссылка на него.</summary>
    public async Task<(string Code, string Url)> UploadBundleAsync(Stream content, string name, string? contact, string? note,
        string clientInfoJson, CancellationToken ct, RemoteLicenseCredentials? credentials = null)
    {
        // With no session there is no Bearer header. A missing contact, note or credentials
        // becomes an empty form field, so every field is always present.
        var request = new HttpRequestMessage(HttpMethod.Post, "api/bundles")
        {
            Content = Multipart(content, name, "application/zip",
                ("contact", contact ?? ""), ("note", note ?? ""), ("client", clientInfoJson),
                ("license", credentials?.License ?? ""), ("productKey", credentials?.ProductKey ?? "")),
        };
        using var response = await SendOnceAsync(request, ct);
        var j = await ReadJsonAsync(response, ct);
        return ((string?)j["code"] ?? "", (string?)j["url"] ?? "");
    }

    /// <summary>Адрес агентского WebSocket сеанса.</summary>
    public Uri AgentSocketUri(string wsPath)
    {
        var builder = new UriBuilder(new Uri(BaseAddress, wsPath.TrimStart('/')));
        // Only https maps to wss; any other scheme becomes plain ws.
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return builder.Uri;
    }

    /// <summary>Проверка связи по шагам: имя хаба → TCP → HTTP. Возвращает первый неудачный шаг или Ok.</summary>
    public async Task<RemoteLinkCheck> CheckLinkAsync(CancellationToken ct)
    {
        var host = BaseAddress.Host;
        var sw = Stopwatch.StartNew();
        IPAddress[] addresses;
        try
        {
            // An IP literal skips DNS. An empty result is turned into ArgumentException so that it
            // reports as a Dns step, like a lookup error.
            addresses = IPAddress.TryParse(host, out var ip) ? [ip] : await Dns.GetHostAddressesAsync(host, ct);
            if (addresses.Length == 0) throw new ArgumentException("имя не разрешилось ни в один адрес");
        }
        catch (Exception e) when (e is SocketException or ArgumentException)
        {
            return new RemoteLinkCheck(RemoteLinkStep.Dns, host, e.Message, sw.ElapsedMilliseconds);
        }
        var list = string.Join(", ", addresses.Select(a => a.ToString()));

        try
        {
            // The socket uses the first address's family, and ConnectAsync tries the addresses in
            // the resolved list.
            using var tcp = new TcpClient(addresses[0].AddressFamily);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect step gets its own 10-second limit, linked to the caller's token.
            limit.CancelAfter(TimeSpan.FromSeconds(10));
            await tcp.ConnectAsync(addresses, BaseAddress.Port, limit.Token);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Reached on socket errors, or when the 10-second limit fired while the caller's token
            // was not cancelled; cancellation by the caller propagates instead.
            return new RemoteLinkCheck(RemoteLinkStep.Connect, host, e.Message, sw.ElapsedMilliseconds, list);
        }

        // Only HubUnreachableException (no connection, timeout, 5xx) becomes an Http step; a 4xx
        // HttpRequestException from the probe propagates to the caller.
        try { await ProbeAsync(ct); }
        catch (HubUnreachableException e)
        {
            return new RemoteLinkCheck(RemoteLinkStep.Http, host, e.Message, sw.ElapsedMilliseconds, list);
        }
        // The elapsed time is cumulative across all three steps.
        return new RemoteLinkCheck(RemoteLinkStep.Ok, host, "хаб отвечает", sw.ElapsedMilliseconds, list);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The id is escaped so that it stays a single path segment.
    /// </summary>
    private static string SessionPath(string id) => "api/sessions/" + Uri.EscapeDataString(id);

    private static HttpRequestMessage Authorized(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private static StringContent JsonContent(JsonNode body)
        => new(body.ToJsonString(JsonOut.Options), Encoding.UTF8, "application/json");

    private static MultipartFormDataContent Multipart(Stream content, string name, string mime, params (string Key, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        // Text fields are added before the file part, in the order they are given.
        foreach (var (key, value) in fields) form.Add(new StringContent(value, Encoding.UTF8), key);
        // The stream is read in 64 KB chunks while the request body is sent.
        var file = new StreamContent(content, 64 * 1024);
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(mime);
        form.Add(file, "file", name);
        return form;
    }

    private static RemoteChatMessage ParseMessage(JsonObject m)
    {
        // A missing or unparsable "at" falls back to the current local time. A valid value is read
        // as UTC and converted to local time.
        var at = DateTime.TryParse((string?)m["at"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime() : DateTime.Now;
        // A missing "done" counts as finished, and a missing id becomes 0.
        return new RemoteChatMessage((long?)m["id"] ?? 0, at, (string?)m["role"] ?? "", (string?)m["author"] ?? "",
            (string?)m["text"] ?? "", (bool?)m["done"] ?? true);
    }

    private async Task<JsonObject> GetJsonAsync(string path, string? token, CancellationToken ct)
    {
        using var response = await SendAsync(() => token is null ? new HttpRequestMessage(HttpMethod.Get, path) : Authorized(HttpMethod.Get, path, token),
            RequestTimeout, ct);
        return await ReadJsonAsync(response, ct);
    }

    private static async Task<JsonObject> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        // An empty body or a JSON value that is not an object yields an empty object; text that is
        // not valid JSON throws JsonException.
        return JsonNode.Parse(text.Length == 0 ? "{}" : text) as JsonObject ?? new JsonObject();
    }

    /// <summary>Короткий запрос с потолком времени.</summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires either when the caller cancels or when the timeout runs out,
        // whichever comes first.
        limit.CancelAfter(timeout);
        try
        {
            return await SendOnceAsync(request(), limit.Token);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new HubUnreachableException($"хаб не ответил за {timeout.TotalSeconds:0} с", e);
        }
    }

    /// <summary>
    /// Запрос без своего потолка (выгрузки ограничивает вызывающий). Нет соединения и 5xx —
    /// <see cref="HubUnreachableException"/>; 4xx — обычная HttpRequestException с кодом и текстом хаба.
    /// </summary>
    private async Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // ResponseContentRead buffers the whole body, so it can still be read after the
            // request is disposed.
            using (request)
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (HttpRequestException e) when (e is not HubUnreachableException)
        {
            // The filter lets an exception that is already HubUnreachableException pass through
            // without being wrapped a second time.
            throw new HubUnreachableException($"хаб {BaseAddress.Authority} недоступен: {e.Message}", e);
        }

        // On success the caller owns the response and must dispose it.
        if (response.IsSuccessStatusCode) return response;

        var text = "";
        // The error body is read on a best-effort basis; if reading fails, the message carries
        // just the status code.
        try { text = await response.Content.ReadAsStringAsync(ct); } catch (Exception) { }
        var code = response.StatusCode;
        response.Dispose();
        // For example, a 404 with body "no session" becomes "хаб ответил 404: no session"; a body
        // over 300 characters is capped by JsonOut.Cap.
        var message = $"хаб ответил {(int)code}" + (text.Length > 0 ? ": " + JsonOut.Cap(text, 300) : "");
        // A status of 500 or above counts as unreachable; any other failure status is thrown with
        // its StatusCode so callers can inspect it.
        if ((int)code >= 500) throw new HubUnreachableException(message);
        throw new HttpRequestException(message, null, code);
    }
}
