using System.Collections.Generic;

namespace TorveRia.Common.Utils;

/// <summary>One log record, possibly with continuation lines folded in (exceptions).</summary>
public sealed record AppLogEntry(string Date, string Level, string Message);

/// <summary>
/// Result of reading the shared log for the window: the total entry count on
/// disk and the newest <c>Entries.Count</c> records (capped per refresh).
/// </summary>
public sealed record AppLogRead(int Total, IReadOnlyList<AppLogEntry> Entries);
