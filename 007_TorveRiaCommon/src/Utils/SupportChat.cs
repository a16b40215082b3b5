namespace TorveRia.Common.Utils;

/// <summary>Один чат с поддержкой и его история.</summary>
public sealed class SupportChat
{
    /// <summary>
    /// Pinned chats are listed first and never removed when the store trims its chats.
    /// </summary>
    public bool Pinned { get; set; }

    public bool ReadAlways { get; set; }

    /// <summary>В чате нет ни одного сообщения клиента.</summary>
    public bool IsEmpty => !History.Entries.Any(e => e.Kind == SupportChatHistory.KindMessage && e.Role == "customer");

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Title { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public string SessionId { get; set; } = "";

    public SupportChatHistory History { get; } = new SupportChatHistory();
}
