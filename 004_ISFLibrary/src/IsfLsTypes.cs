using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ISFLibrary;

public sealed class IsfOption
{
    public string Id { get; }
    /// <summary>Integer id when TYPE is long (flags ids stay strings).</summary>
    public int? IntId { get; }
    /// <summary>Raw label exactly as declared; the id when blank.</summary>
    public string RawLabel { get; }
    /// <summary>Raw hint exactly as declared.</summary>
    public string? RawHint { get; }
    /// <summary>Raw thumbnail descriptor exactly as declared.</summary>
    public JToken? Thumb { get; }

    public IsfOption(string id, int? intId, string? rawLabel, string? rawHint, JToken? thumb)
    {
        Id = id;
        IntId = intId;
        // A blank or whitespace-only label falls back to the id, so RawLabel is never empty.
        RawLabel = string.IsNullOrWhiteSpace(rawLabel) ? id : rawLabel;
        RawHint = rawHint;
        Thumb = thumb;
    }

    /// <summary>Translation-aware label.</summary>
    public string Label(CultureInfo ui) => IsfLocalization.LocalizeNonEmpty(RawLabel, ui, Id);
}

/// <summary>
/// LS_RANDOM policy, resolved: a step may enter the random pool only if <see cref="Allowed"/>;
/// bounds (when non-null) further restrict entry into that pool.
/// </summary>
public readonly struct IsfRandom
{
    /// <summary>
    /// Allowed false means never enter the pool, whatever the bounds.
    /// </summary>
    public bool Allowed { get; }
    /// <summary>
    /// Min is never above Max when both come from LS_RANDOM, which sorts them.
    /// </summary>
    public double? Min { get; }
    public double? Max { get; }

    public IsfRandom(bool allowed, double? min, double? max)
    {
        Allowed = allowed;
        Min = min;
        Max = max;
    }

    /// <summary>The unauthored policy: allowed, no bounds.</summary>
    public static IsfRandom Default => new(true, null, null);
}


/// <summary>
/// One knob group's state.
/// </summary>
public sealed class IsfGroupInfo { public bool Open { get; set; } }

/// <summary>A condition kept with its raw text for display.</summary>
public sealed class IsfWarning
{
    public JToken? Condition { get; init; }
    public string RawText { get; init; } = "";
}
