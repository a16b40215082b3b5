using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Common.Utils;

public sealed record SupportChatFile(string Name, long Size, string LocalPath, bool IsImage);

public sealed class SupportChatEntry
{
    public string Key { get; set; } = "";
    public DateTime At { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "msg";
    public string Role { get; set; } = "";
    public string Author { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Done { get; set; } = true;
    public List<SupportChatFile> Files { get; set; } = new();
    public List<SupportChatTag> Tags { get; set; } = new();
    public string Quote { get; set; } = "";
    public string QuoteAuthor { get; set; } = "";
}

public sealed record SupportChatTag(string Kind, string Text)
{
    public const string Look = "look";
    public const string Command = "cmd";
}

/// <summary>
/// One support conversation: its messages, kept apart from the others. Its id
/// is the key of its first message.
/// </summary>
public sealed class SupportConversation
{
    public SupportConversation(IReadOnlyList<SupportChatEntry> entries, bool isCurrent)
    {
        Entries = entries;
        IsCurrent = isCurrent;
    }

    /// <summary>In the order they were written.</summary>
    public IReadOnlyList<SupportChatEntry> Entries { get; }

    /// <summary>True for the conversation the client is currently in.</summary>
    public bool IsCurrent { get; }

    /// <summary>
    /// An empty conversation has the id "", so empty conversations cannot be told apart by id.
    /// </summary>
    public string Id => Entries.Count > 0 ? Entries[0].Key : "";

    /// <summary>
    /// With no entries, the start time is the current time, so it changes on every read.
    /// </summary>
    public DateTime Start => Entries.Count > 0 ? Entries[0].At : DateTime.Now;

    /// <summary>The client has written at least one message.</summary>
    public bool HasClientMessage => Entries.Any(IsClientMessage);

    /// <summary>The conversation's name: the client's first non-empty message,
    /// on one line, cut to 80 characters.</summary>
    public string Title
    {
        get
        {
            // Only client messages with non-whitespace text count. Agent messages and file-only
            // entries are never used as the title.
            var first = Entries.FirstOrDefault(e => IsClientMessage(e) && e.Text.Trim().Length > 0);
            if (first == null)
                return "";
            // Splitting on a null separator splits on any whitespace, and RemoveEmptyEntries drops
            // the empty parts, so line breaks and runs of spaces become single spaces.
            string oneLine = string.Join(" ", first.Text.Split((char[])null!,
                System.StringSplitOptions.RemoveEmptyEntries));
            // The cut is made after whitespace is collapsed, so the limit of 80 counts visible
            // characters and single spaces.
            return oneLine.Length <= 80 ? oneLine : oneLine.Substring(0, 80);
        }
    }

    internal static bool IsClientMessage(SupportChatEntry e) =>
        e.Kind == "msg" && e.Role == "customer";
}
