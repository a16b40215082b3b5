/*
 * Keeps an ordered list of support chat entries, each addressed by a string key, and splits it
 * into conversations at entries of the end kind. The list is only read or changed while _gate is
 * held, and readers get snapshot arrays instead of the live list. Entries arrive through Upsert,
 * Rekey and the JSON reader, and Trim caps them at MaxEntries by dropping the oldest. With a path,
 * the constructor loads the file once and Save rewrites it whole. SupportChatStore calls
 * ReadEntries and WriteEntries directly to nest a history inside its own file.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TorveRia.Common.Utils;

/// <summary>
/// История переписки с поддержкой: сообщения, системные записи и отметки конца разговора.
/// С путём хранится в JSON-файле, без пути живёт только в памяти.
/// </summary>
public sealed class SupportChatHistory
{
    /// <summary>
    /// Values of SupportChatEntry.Kind; end entries split the list into conversations, and only
    /// entries of the message kind are counted by HasMessages and LastMessage.
    /// </summary>
    public const string KindMessage = "msg";
    public const string KindSystem = "sys";
    public const string KindEnd = "end";
    public const string KindConsent = "consent";
    public const string ConsentAllowed = "allowed";
    /// <summary>
    /// Enforced by Trim after each add or load by dropping from the front, so 601 entries lose the
    /// first one.
    /// </summary>
    public const int MaxEntries = 600;

    /// <summary>
    /// Null means the history lives only in memory: Load and Save then return at once.
    /// </summary>
    private readonly string? _path;
    private readonly object _gate = new object();
    private readonly List<SupportChatEntry> _entries = new List<SupportChatEntry>();

    /// <summary>
    /// Loads at once; a missing or unreadable file leaves the history empty instead of throwing.
    /// </summary>
    public SupportChatHistory(string path)
    {
        _path = path;
        Load();
    }

    /// <summary>
    /// Memory-only history: nothing is read, and Save does nothing.
    /// </summary>
    public SupportChatHistory()
    {
        _path = null;
    }

    public static string DefaultDirectory => Path.Combine(LsAppFolders.LocalRoot, "Support");

    public static string DefaultPath => Path.Combine(DefaultDirectory, "chat.json");

    public static string FilesDirectory => Path.Combine(DefaultDirectory, "files");

    public IReadOnlyList<SupportChatEntry> Entries
    {
        get
        {
            lock (_gate)
                return _entries.ToArray();
        }
    }

    /// <summary>Записи после последней отметки конца разговора.</summary>
    public IReadOnlyList<SupportChatEntry> CurrentConversation
    {
        get
        {
            lock (_gate)
            {
                // FindLastIndex gives -1 when there is no end mark, so Skip(0) yields the whole
                // list; with [a, end, b] it yields just b.
                int lastEnd = _entries.FindLastIndex(e => e.Kind == KindEnd);
                return _entries.Skip(lastEnd + 1).ToArray();
            }
        }
    }

    /// <summary>Разговоры, разделённые отметками конца; последний — текущий.</summary>
    public IReadOnlyList<SupportConversation> Conversations
    {
        get
        {
            lock (_gate)
            {
                List<SupportConversation> conversations = new List<SupportConversation>();
                List<SupportChatEntry> current = new List<SupportChatEntry>();
                // End marks are not kept; each one closes the entries gathered since the previous
                // mark, so [a, end, b, end] yields [a], [b] and an empty current conversation.
                foreach (SupportChatEntry entry in _entries)
                {
                    if (entry.Kind == KindEnd)
                    {
                        conversations.Add(new SupportConversation(current.ToArray(), false));
                        current.Clear();
                    }
                    else
                    {
                        current.Add(entry);
                    }
                }
                // The trailing group is always added and flagged current, even when empty, so the
                // result always has at least one element.
                conversations.Add(new SupportConversation(current.ToArray(), true));
                return conversations;
            }
        }
    }

    /// <summary>Завершённые разговоры с сообщениями клиента, от новых к старым.</summary>
    public IReadOnlyList<SupportConversation> PreviousConversations(int max)
    {
        // Conversations runs oldest first, so Reverse puts the newest completed one first before
        // Take; a max of 0 or less yields nothing.
        return Conversations
            .Where(c => !c.IsCurrent && c.HasClientMessage)
            .Reverse()
            .Take(max)
            .ToArray();
    }

    /// <summary>
    /// Закрывает текущий разговор отметкой конца, если в нём уже есть сообщение клиента.
    /// </summary>
    public bool CloseCurrentIfStarted(string endText)
    {
        lock (_gate)
        {
            int lastEnd = _entries.FindLastIndex(e => e.Kind == KindEnd);
            // Uses the same slicing as CurrentConversation, so a second call with no new client
            // message after the mark returns false and adds no second mark.
            if (!_entries.Skip(lastEnd + 1).Any(SupportConversation.IsClientMessage))
                return false;

            // The mark gets a fresh local key, and the l: prefix keeps it apart from keys made by
            // ServerKey.
            _entries.Add(new SupportChatEntry { Key = NewLocalKey(), Kind = KindEnd, Text = endText });
            Trim();
            return true;
        }
    }

    public bool HasMessages
    {
        get
        {
            // Counts message entries even when they have no text or files, unlike LastMessage.
            lock (_gate)
                return _entries.Any(e => e.Kind == KindMessage);
        }
    }

    public SupportChatEntry? LastMessage
    {
        get
        {
            // Text.Length + Files.Count is 0 only when both are empty, so blank message entries
            // are skipped.
            lock (_gate)
                return _entries.LastOrDefault(e => e.Kind == KindMessage && e.Text.Length + e.Files.Count > 0);
        }
    }

    public SupportChatEntry? Find(string key)
    {
        lock (_gate)
            return _entries.FirstOrDefault(e => e.Key == key);
    }

    /// <summary>Добавляет запись или обновляет существующую с тем же ключом; <c>true</c> — если что-то изменилось.</summary>
    public bool Upsert(SupportChatEntry entry)
    {
        lock (_gate)
        {
            // Matching is by Key only; an unknown key is appended at the end, so the list keeps
            // arrival order, not timestamp order.
            int index = _entries.FindIndex(e => e.Key == entry.Key);
            if (index < 0)
            {
                _entries.Add(entry);
                Trim();
                return true;
            }

            SupportChatEntry existing = _entries[index];
            // The no-change test compares text, the Done flag and the file count, and treats tags
            // as unchanged when the update has none or the counts match; file and tag contents are
            // not compared.
            if (existing.Text == entry.Text && existing.Done == entry.Done && existing.Files.Count == entry.Files.Count)
            {
                if (entry.Tags.Count == 0 || existing.Tags.Count == entry.Tags.Count)
                    return false;
            }

            // Text and Done always come from the update, while files and tags are replaced only
            // when the update has some. Kind, Role, Author, Quote and At of the stored entry are
            // kept.
            existing.Text = entry.Text;
            existing.Done = entry.Done;
            if (entry.Files.Count > 0)
                existing.Files = entry.Files;
            if (entry.Tags.Count > 0)
                existing.Tags = entry.Tags;
            return true;
        }
    }

    /// <summary>Меняет ключ записи (локальный на серверный), вытесняя запись, уже носящую новый ключ.</summary>
    public void Rekey(string from, string to)
    {
        lock (_gate)
        {
            SupportChatEntry? entry = _entries.FirstOrDefault(x => x.Key == from);
            if (entry == null)
                return;

            // Other entries already holding the target key are removed, so only the renamed entry
            // carries it afterwards. The reference check spares the entry itself when from equals
            // to. A missing from key changes nothing, even if to exists.
            _entries.RemoveAll(x => x.Key == to && !ReferenceEquals(x, entry));
            entry.Key = to;
        }
    }

    public void Remove(string key)
    {
        lock (_gate)
            _entries.RemoveAll(e => e.Key == key);
    }

    public bool MoveToEnd(string key)
    {
        lock (_gate)
        {
            int index = _entries.FindIndex(e => e.Key == key);
            // Returns false when the key is absent or already last; no Trim is needed because the
            // count does not change.
            if (index < 0 || index == _entries.Count - 1)
                return false;

            SupportChatEntry entry = _entries[index];
            _entries.RemoveAt(index);
            _entries.Add(entry);
            return true;
        }
    }

    public static string NewLocalKey()
    {
        // The N format gives 32 hex digits without dashes, and the l: prefix differs from the s:
        // prefix of ServerKey.
        return "l:" + Guid.NewGuid().ToString("N");
    }

    public static string ServerKey(string sessionId, long id)
    {
        // For example, ServerKey("abc", 42) gives "s:abc:42".
        return "s:" + sessionId + ":" + id.ToString();
    }

    /// <summary>
    /// Callers hold _gate. For example, 605 entries with MaxEntries 600 lose the first 5.
    /// </summary>
    private void Trim()
    {
        if (_entries.Count > MaxEntries)
            _entries.RemoveRange(0, _entries.Count - MaxEntries);
    }

    private void Load()
    {
        if (_path == null)
            return;

        // Read and parse errors are swallowed. Entries that ReadEntries added before the error
        // stay in the list.
        try
        {
            if (!File.Exists(_path))
                return;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_path, Encoding.UTF8));
            // The root must be an object with an entries array; the v field written by Save is not
            // checked.
            if (!document.RootElement.TryGetProperty("entries", out JsonElement entries) || entries.ValueKind != JsonValueKind.Array)
                return;

            ReadEntries(entries);
        }
        catch (Exception)
        {
        }
    }

    public void ReadEntries(JsonElement arr)
    {
        lock (_gate)
        {
            foreach (JsonElement item in arr.EnumerateArray())
            {
                // Stored times are converted with ToLocalTime; a missing or unparsable at becomes
                // the time of loading.
                DateTime at = item.TryGetProperty("at", out JsonElement atElement) && atElement.TryGetDateTime(out DateTime atValue)
                    ? atValue.ToLocalTime()
                    : DateTime.Now;
                // Kind defaults to message and the other text fields to empty; every loaded entry
                // gets Done set to true.
                SupportChatEntry entry = new SupportChatEntry
                {
                    Key = Str(item, "key", ""),
                    Kind = Str(item, "kind", KindMessage),
                    Role = Str(item, "role", ""),
                    Author = Str(item, "author", ""),
                    Text = Str(item, "text", ""),
                    Quote = Str(item, "quote", ""),
                    QuoteAuthor = Str(item, "quoteAuthor", ""),
                    Done = true,
                    At = at,
                };

                if (item.TryGetProperty("files", out JsonElement files) && files.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement file in files.EnumerateArray())
                    {
                        // Size falls back to 0, and image counts only when it is a JSON true.
                        entry.Files.Add(new SupportChatFile(
                            Str(file, "name", ""),
                            file.TryGetProperty("size", out JsonElement size) && size.TryGetInt64(out long sizeValue) ? sizeValue : 0L,
                            Str(file, "path", ""),
                            file.TryGetProperty("image", out JsonElement image) && image.ValueKind == JsonValueKind.True));
                    }
                }

                if (item.TryGetProperty("tags", out JsonElement tags) && tags.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement tag in tags.EnumerateArray())
                        entry.Tags.Add(new SupportChatTag(Str(tag, "kind", ""), Str(tag, "text", "")));
                }

                // Keyless entries get a fresh local key so Find, Upsert and Rekey can address
                // them; duplicate keys in the input are kept as they are.
                if (entry.Key.Length == 0)
                    entry.Key = NewLocalKey();
                _entries.Add(entry);
            }
            // Trim runs once after the whole array, so a file with 700 entries keeps its last 600.
            Trim();
        }
    }

    /// <summary>
    /// Takes a snapshot under the lock and writes outside it. The output is a named array property,
    /// so the writer must be inside an object. Empty optional strings are omitted, which
    /// ReadEntries turns back into empty strings.
    /// </summary>
    public void WriteEntries(Utf8JsonWriter w, string name)
    {
        SupportChatEntry[] entries;
        lock (_gate)
            entries = _entries.ToArray();

        w.WriteStartArray(name);
        foreach (SupportChatEntry entry in entries)
        {
            w.WriteStartObject();
            w.WriteString("key", entry.Key);
            // Written as UTC; ReadEntries converts it back to local time.
            w.WriteString("at", entry.At.ToUniversalTime());
            w.WriteString("kind", entry.Kind);
            if (entry.Role.Length > 0)
                w.WriteString("role", entry.Role);
            if (entry.Author.Length > 0)
                w.WriteString("author", entry.Author);
            w.WriteString("text", entry.Text);
            if (entry.Quote.Length > 0)
                w.WriteString("quote", entry.Quote);
            if (entry.QuoteAuthor.Length > 0)
                w.WriteString("quoteAuthor", entry.QuoteAuthor);

            if (entry.Files.Count > 0)
            {
                w.WriteStartArray("files");
                foreach (SupportChatFile file in entry.Files)
                {
                    w.WriteStartObject();
                    w.WriteString("name", file.Name);
                    w.WriteNumber("size", file.Size);
                    if (!string.IsNullOrEmpty(file.LocalPath))
                        w.WriteString("path", file.LocalPath);
                    if (file.IsImage)
                        w.WriteBoolean("image", true);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            if (entry.Tags.Count > 0)
            {
                w.WriteStartArray("tags");
                foreach (SupportChatTag tag in entry.Tags)
                {
                    w.WriteStartObject();
                    w.WriteString("kind", tag.Kind);
                    w.WriteString("text", tag.Text);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>Пишет историю во временный файл и подменяет им основной.</summary>
    public void Save()
    {
        if (_path == null)
            return;

        try
        {
            // The JSON is built in memory, written to a .tmp file beside the target, then moved
            // over the target with overwrite, so the target is replaced in one step. Any error is
            // swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
                {
                    writer.WriteStartObject();
                    // Version 1 marks this standalone layout; SupportChatStore writes version 2.
                    writer.WriteNumber("v", 1);
                    WriteEntries(writer, "entries");
                    writer.WriteEndObject();
                }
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
    /// Returns the fallback when the property is missing or not a JSON string, so numbers and null
    /// never become text. TryGetProperty throws when e is not an object, which the caller's catch
    /// in Load absorbs.
    /// </summary>
    private static string Str(JsonElement e, string name, string fallback = "")
    {
        if (!e.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return fallback;
        return value.GetString() ?? fallback;
    }
}
