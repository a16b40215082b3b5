// Stand-in for the remote-support hub server: the hub's state (sessions, chat, files, bundles), in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SupportHub;

public sealed class HubState
{
    private long _messageId;
    private int _code = 100000;

    /// <summary>Support switched on (status "enabled").</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The probe answers 503 while this is set, as a hub in trouble does.</summary>
    public bool Unavailable { get; set; }

    public ConcurrentDictionary<string, Session> Sessions { get; } = new();
    public ConcurrentDictionary<string, StoredFile> Bundles { get; } = new();

    public Session Create(JsonObject request)
    {
        var ttl = Math.Clamp((int?)request["ttlMinutes"] ?? 120, 1, 24 * 60);
        var id = Guid.NewGuid().ToString("N");
        var session = new Session
        {
            Id = id,
            Code = Interlocked.Increment(ref _code).ToString(),
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            ExpiresAt = DateTime.UtcNow.AddMinutes(ttl),
            Automatic = (bool?)request["appChat"] ?? false,
            Request = request,
        };
        Sessions[id] = session;
        return session;
    }

    public long NextMessageId() => Interlocked.Increment(ref _messageId);

    public string NextCode() => Interlocked.Increment(ref _code).ToString();

    public sealed class Session
    {
        public required string Id { get; init; }
        public required string Code { get; init; }
        public required string Token { get; init; }
        public required DateTime ExpiresAt { get; init; }
        public bool Automatic { get; init; }
        public required JsonObject Request { get; init; }
        public string WsPath => "agent/" + Id;

        public bool Ended { get; set; }
        public string EndReason { get; set; } = "";
        public string Permissions { get; set; } = "";
        public bool ReplyCancelled { get; set; }
        public JsonNode? Manifest { get; set; }
        public List<string> Notes { get; } = new();
        /// <summary>Every result the agent sent, in order (the operator's log of tool calls).</summary>
        public List<JsonObject> Results { get; } = new();
        public List<Message> Messages { get; } = new();
        public List<StoredFile> Files { get; } = new();
        public WebSocket? Agent { get; set; }
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> PendingCalls { get; } = new();

        public bool Live => !Ended && DateTime.UtcNow < ExpiresAt;
    }

    public sealed class Message
    {
        public long Id { get; init; }
        public DateTime At { get; init; } = DateTime.UtcNow;
        public required string Role { get; init; }
        public required string Author { get; init; }
        public string Text { get; set; } = "";
        public bool Done { get; set; } = true;

        public JsonObject ToJson() => new()
        {
            ["id"] = Id, ["at"] = At.ToString("O"), ["role"] = Role, ["author"] = Author, ["text"] = Text, ["done"] = Done,
        };
    }

    public sealed record StoredFile(string FileId, string Code, string Name, string Kind, string Mime, byte[] Content, JsonObject Fields);
}
