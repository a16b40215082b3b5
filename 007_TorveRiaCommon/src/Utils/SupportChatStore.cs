/*
 * Holds every support chat, a newest-first log of support connections and the client's consent
 * flags, and keeps them all in one JSON file. Each chat's entries are read and written by that
 * chat's history through ReadEntries and WriteEntries, nested inside the chat's object. The
 * constructor loads the file. When there is none, it imports a legacy single-history file as one
 * chat and saves at once. A load that failed with an I/O or access error blocks every later Save,
 * so the unread file stays as it is. The chat and connection lists change only under _gate, and
 * Save writes from copies taken under it.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TorveRia.Common.Utils;

/// <summary>
/// Все чаты с поддержкой, журнал подключений и согласия клиента в одном JSON-файле.
/// При первом запуске переносит старую одиночную историю в отдельный чат.
/// </summary>
public sealed class SupportChatStore
{
    /// <summary>
    /// Load accepts only these two; any other stored mode becomes ModeAsk.
    /// </summary>
    public const string ModeAsk = "ask";
    public const string ModeAuto = "auto";
    /// <summary>
    /// Enforced by TrimChats when NewChat adds a chat. Pinned chats and the current one are never
    /// trimmed, and Load adds chats without trimming, so the count can stay above this limit.
    /// </summary>
    public const int MaxChats = 200;
    /// <summary>
    /// Enforced in AddConnection by cutting the tail, which holds the oldest entries because new
    /// ones go to the front.
    /// </summary>
    public const int MaxConnections = 30;

    private readonly string _path;

    public static string DefaultPath => Path.Combine(SupportChatHistory.DefaultDirectory, "chats.json");

    private readonly object _gate = new object();
    /// <summary>
    /// Set only in Load's catch. Once set it is never cleared, so Save never writes for the life of
    /// this store.
    /// </summary>
    private bool _loadFailed;
    private readonly List<SupportChat> _chats = new List<SupportChat>();
    private readonly List<SupportConnection> _connections = new List<SupportConnection>();

    public string Mode { get; set; } = ModeAsk;

    /// <summary>
    /// Can be empty or name no chat; Current then creates a new chat.
    /// </summary>
    public string CurrentId { get; set; } = "";

    /// <summary>
    /// legacyPath is read only when the store file does not exist yet.
    /// </summary>
    public SupportChatStore(string path, string? legacyPath = null, string legacyTitle = "")
    {
        _path = path;
        Load(legacyPath, legacyTitle);
    }

    /// <summary>
    /// Load treats anything but a JSON true as false for this and the other consent flags.
    /// </summary>
    public bool LegalSeen { get; set; }

    public bool RightControl { get; set; }

    public bool RightFiles { get; set; }

    /// <summary>Сначала закреплённые, затем остальные; в каждой группе — от недавних к старым.</summary>
    public IReadOnlyList<SupportChat> Ordered
    {
        get
        {
            lock (_gate)
            {
                // Two sorts joined: pinned chats by UpdatedAt descending, then unpinned ones the
                // same way, so any pinned chat comes before every unpinned one whatever their
                // times.
                return _chats.Where(c => c.Pinned).OrderByDescending(c => c.UpdatedAt)
                    .Concat(_chats.Where(c => !c.Pinned).OrderByDescending(c => c.UpdatedAt))
                    .ToArray();
            }
        }
    }

    public IReadOnlyList<SupportConnection> Connections
    {
        get
        {
            lock (_gate)
                return _connections.ToArray();
        }
    }

    public SupportChat? Find(string id)
    {
        lock (_gate)
            return _chats.FirstOrDefault(c => c.Id == id);
    }

    public SupportChat? FindBySession(string sessionId)
    {
        // An empty id returns null instead of matching a chat whose SessionId is empty.
        if (string.IsNullOrEmpty(sessionId))
            return null;

        lock (_gate)
            return _chats.FirstOrDefault(c => c.SessionId == sessionId);
    }

    /// <summary>Выбранный чат; если его нет — новый.</summary>
    public SupportChat Current
    {
        get
        {
            lock (_gate)
            {
                // When no chat matches, NewChat runs after this lock is released, so reading
                // Current can add a chat and change CurrentId.
                SupportChat? chat = _chats.FirstOrDefault(x => x.Id == CurrentId);
                if (chat != null)
                    return chat;
            }
            return NewChat();
        }
    }

    /// <summary>Создаёт и выбирает новый чат; пустой текущий чат возвращается как есть.</summary>
    public SupportChat NewChat()
    {
        lock (_gate)
        {
            // An empty selected chat is reused, so repeated calls without new content return the
            // same chat instead of piling up empty ones.
            SupportChat? current = _chats.FirstOrDefault(x => x.Id == CurrentId);
            if (current != null && current.IsEmpty)
                return current;

            SupportChat chat = new SupportChat();
            _chats.Add(chat);
            CurrentId = chat.Id;
            // The new chat is selected first, so TrimChats skips it through its CurrentId check.
            TrimChats();
            return chat;
        }
    }

    public void Select(SupportChat chat)
    {
        lock (_gate)
        {
            // A chat not held in the list is ignored, and the selection stays as it was.
            if (_chats.Contains(chat))
                CurrentId = chat.Id;
        }
    }

    public void Delete(SupportChat chat)
    {
        lock (_gate)
        {
            _chats.Remove(chat);
            if (CurrentId == chat.Id)
                CurrentId = "";
        }

        // When the selected chat was deleted, the first chat in Ordered takes its place: the
        // newest pinned one if any, otherwise the newest unpinned. With no chats left, CurrentId
        // stays empty and the next read of Current creates one.
        if (CurrentId.Length == 0)
        {
            SupportChat? first = Ordered.FirstOrDefault();
            if (first != null)
                CurrentId = first.Id;
        }
    }

    public void Touch(SupportChat chat)
    {
        // Changes only the time used by Ordered and TrimChats; nothing is saved.
        chat.UpdatedAt = DateTime.Now;
    }

    /// <summary>Добавляет подключение в начало журнала, храня не больше <see cref="MaxConnections"/>.</summary>
    public void AddConnection(SupportConnection c)
    {
        lock (_gate)
        {
            // Index 0 keeps the list newest first; a 31st connection pushes out the one at index
            // 30.
            _connections.Insert(0, c);
            if (_connections.Count > MaxConnections)
                _connections.RemoveRange(MaxConnections, _connections.Count - MaxConnections);
        }
    }

    /// <summary>Удаляет самые старые незакреплённые чаты сверх <see cref="MaxChats"/>, кроме текущего.</summary>
    private void TrimChats()
    {
        // Called with _gate held. Candidates are unpinned chats other than the current one, oldest
        // UpdatedAt first; 203 chats lose the 3 oldest candidates. With fewer candidates, all of
        // them go and the count stays above MaxChats.
        if (_chats.Count <= MaxChats)
            return;

        foreach (SupportChat chat in _chats
                     .Where(c => !c.Pinned && c.Id != CurrentId)
                     .OrderBy(c => c.UpdatedAt)
                     .Take(_chats.Count - MaxChats)
                     .ToArray())
        {
            _chats.Remove(chat);
        }
    }

    private void Load(string? legacyPath, string legacyTitle)
    {
        try
        {
            if (File.Exists(_path))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_path, Encoding.UTF8));
                JsonElement root = document.RootElement;
                // A missing mode or any value other than auto reads as ask.
                Mode = Str(root, "mode", ModeAsk) == ModeAuto ? ModeAuto : ModeAsk;
                LegalSeen = Bool(root, "legalSeen");
                RightControl = Bool(root, "rightControl");
                RightFiles = Bool(root, "rightFiles");
                CurrentId = Str(root, "current", "");

                if (root.TryGetProperty("chats", out JsonElement chats) && chats.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in chats.EnumerateArray())
                    {
                        SupportChat chat = new SupportChat
                        {
                            Id = Str(item, "id", Guid.NewGuid().ToString("N")),
                            Title = Str(item, "title", ""),
                            Pinned = Bool(item, "pinned"),
                            CreatedAt = Date(item, "created"),
                            UpdatedAt = Date(item, "updated"),
                            SessionId = Str(item, "session", ""),
                            ReadAlways = Bool(item, "readAlways"),
                        };
                        if (item.TryGetProperty("entries", out JsonElement entries) && entries.ValueKind == JsonValueKind.Array)
                            chat.History.ReadEntries(entries);
                        _chats.Add(chat);
                    }
                }

                if (root.TryGetProperty("connections", out JsonElement connections) && connections.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in connections.EnumerateArray())
                    {
                        // A missing or non-integer minutes value becomes 0, and a missing rights
                        // value becomes see.
                        int minutes = item.TryGetProperty("minutes", out JsonElement minutesElement) && minutesElement.TryGetInt32(out int minutesValue)
                            ? minutesValue
                            : 0;
                        SupportConnection connection = new SupportConnection
                        {
                            At = Date(item, "at"),
                            Who = Str(item, "who", ""),
                            Rights = Str(item, "rights", "see"),
                            Minutes = minutes,
                        };
                        if (item.TryGetProperty("log", out JsonElement log) && log.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement line in log.EnumerateArray())
                                connection.Log.Add((Date(line, "at"), Str(line, "text", "")));
                        }
                        // Appended in file order, and Save writes the list newest first, so the
                        // order survives a round trip.
                        _connections.Add(connection);
                    }
                }
                // Once a store file exists, the legacy path is never read, even if the file holds
                // no chats.
                return;
            }

            // The legacy file goes through a temporary SupportChatHistory; a file with no entry of
            // the message kind is not imported.
            if (legacyPath != null && File.Exists(legacyPath))
            {
                IReadOnlyList<SupportChatEntry> entries = new SupportChatHistory(legacyPath).Entries;
                if (entries.Any(e => e.Kind == SupportChatHistory.KindMessage))
                {
                    SupportChat chat = new SupportChat
                    {
                        Title = legacyTitle,
                        CreatedAt = entries[0].At,
                        UpdatedAt = entries[entries.Count - 1].At,
                    };
                    foreach (SupportChatEntry entry in entries)
                        chat.History.Upsert(entry);
                    _chats.Add(chat);
                    CurrentId = chat.Id;
                    // This Save creates the store file; once it exists, Load takes the branch
                    // above and skips the import.
                    Save();
                }
            }
        }
        catch (Exception ex)
        {
            // Only a file that could not be read now (locked, no access) is kept; unreadable JSON
            // is written over by the next save.
            _loadFailed = ex is IOException or UnauthorizedAccessException && File.Exists(_path);
        }
    }

    /// <summary>
    /// Пишет чаты и журнал подключений во временный файл и подменяет им основной.
    /// Пустые чаты, кроме текущего, не сохраняются.
    /// </summary>
    public void Save()
    {
        // A store file that could not be read is left as it is on disk.
        if (_loadFailed)
            return;

        // Both lists are copied under the lock, so serialization and the disk write run without
        // holding it.
        SupportChat[] chats;
        SupportConnection[] connections;
        lock (_gate)
        {
            chats = _chats.ToArray();
            connections = _connections.ToArray();
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
                {
                    writer.WriteStartObject();
                    // Version 2 sets this layout apart from the single-history file's version 1;
                    // Load does not read v.
                    writer.WriteNumber("v", 2);
                    writer.WriteString("mode", Mode);
                    writer.WriteBoolean("legalSeen", LegalSeen);
                    writer.WriteBoolean("rightControl", RightControl);
                    writer.WriteBoolean("rightFiles", RightFiles);
                    writer.WriteString("current", CurrentId);

                    writer.WriteStartArray("chats");
                    foreach (SupportChat chat in chats)
                    {
                        // Empty chats are skipped unless selected, so at most one empty chat is
                        // written, and a skipped chat is gone after the next load.
                        if (chat.IsEmpty && chat.Id != CurrentId)
                            continue;

                        writer.WriteStartObject();
                        writer.WriteString("id", chat.Id);
                        writer.WriteString("title", chat.Title);
                        if (chat.Pinned)
                            writer.WriteBoolean("pinned", true);
                        // Dates are written in UTC; Date converts them back to local time on load.
                        writer.WriteString("created", chat.CreatedAt.ToUniversalTime());
                        writer.WriteString("updated", chat.UpdatedAt.ToUniversalTime());
                        if (chat.SessionId.Length > 0)
                            writer.WriteString("session", chat.SessionId);
                        if (chat.ReadAlways)
                            writer.WriteBoolean("readAlways", true);
                        // Each chat's entries become an entries array inside the chat object,
                        // written by the history's own writer.
                        chat.History.WriteEntries(writer, "entries");
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();

                    writer.WriteStartArray("connections");
                    foreach (SupportConnection connection in connections)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("at", connection.At.ToUniversalTime());
                        writer.WriteString("who", connection.Who);
                        writer.WriteNumber("minutes", connection.Minutes);
                        writer.WriteString("rights", connection.Rights);
                        writer.WriteStartArray("log");
                        foreach ((DateTime at, string text) in connection.Log)
                        {
                            writer.WriteStartObject();
                            writer.WriteString("at", at.ToUniversalTime());
                            writer.WriteString("text", text);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                // Same temp-file-and-move step as SupportChatHistory.Save. Errors are swallowed,
                // so a failed save leaves the previous file in place.
                string tmp = _path + ".tmp";
                File.WriteAllBytes(tmp, stream.ToArray());
                File.Move(tmp, _path, true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Non-string values fall back; a numeric chat id, for example, gets a new GUID in Load.
    /// </summary>
    private static string Str(JsonElement e, string name, string fallback = "")
    {
        if (!e.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return fallback;
        return value.GetString() ?? fallback;
    }

    private static bool Bool(JsonElement e, string name)
    {
        // Only a JSON true counts; the string "true" or a missing key gives false.
        return e.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Missing or unparsable dates become the current local time, so such chats sort as just
    /// updated in Ordered and TrimChats.
    /// </summary>
    private static DateTime Date(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out JsonElement value) || !value.TryGetDateTime(out DateTime date))
            return DateTime.Now;
        return date.ToLocalTime();
    }
}
