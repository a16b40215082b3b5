using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ISFLibrary;

/// <summary>
/// Display grouping paths. A folder path is <c>LS_GROUP</c> split on <c>/</c>;
/// labels are localized only after the stable path is known.
/// </summary>
public static class IsfGroupPath
{
    /// <summary>Un-localized segments — the stable folder identity. Empty entries drop.</summary>
    public static IReadOnlyList<string> Primary(string? raw) => Split(IsfLocalization.Primary(raw));

    /// <summary>Localized display path.</summary>
    public static IReadOnlyList<string> Localized(string? raw, CultureInfo ui)
        => Split(IsfLocalization.Localize(raw ?? "", ui));

    /// <summary>Stable key string; <c>/</c> is structural.</summary>
    public static string Key(IEnumerable<string> segments) => string.Join(Structure, segments);
    /// <summary>The structural separator.</summary>
    private const string Structure = "/";

    /// <summary>
    /// Leading, trailing and repeated slashes drop out: "/FX//Blur/" gives ["FX", "Blur"].
    /// </summary>
    private static IReadOnlyList<string> Split(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return [];
        return s!.Split('/')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();
    }
}

/// <summary>
/// A node of the knob tree: a folder or one effect input.
/// </summary>
public sealed class IsfKnobNode
{
    public IsfKnobFolder? Folder { get; }
    public ISFInput? Input { get; }
    private IsfKnobNode(IsfKnobFolder? f, ISFInput? i) { Folder = f; Input = i; }
    internal static IsfKnobNode Of(IsfKnobFolder f) => new(f, null);
    internal static IsfKnobNode Of(ISFInput i) => new(null, i);
}

public sealed class IsfKnobFolder
{
    /// <summary>Stable key = primary segments joined.</summary>
    public string Key { get; }
    public IReadOnlyList<string> PrimarySegments { get; }
    /// <summary>Localized title for THIS folder; falls back to the primary segment.</summary>
    public string Title(System.Globalization.CultureInfo ui)
    {
        var locd = IsfGroupPath.Localized(RawLabelSource, ui);
        // A localized path with a different segment count than the primary one cannot be matched
        // by position, so the primary segment is used.
        return locd.Count == PrimarySegments.Count && SegmentIndex < locd.Count
            ? locd[SegmentIndex] : PrimarySegments[SegmentIndex];
    }
    internal string RawLabelSource { get; }
    internal int SegmentIndex { get; }
    /// <summary>
    /// Depth 0 is a top-level folder; "A/B" gives depth 1.
    /// </summary>
    public int Depth => PrimarySegments.Count - 1;
    public List<IsfKnobNode> Children { get; } = [];

    internal IsfKnobFolder(IReadOnlyList<string> primarySegments, string rawLabelSource, int segmentIndex)
    {
        PrimarySegments = primarySegments;
        Key = IsfGroupPath.Key(primarySegments);
        RawLabelSource = rawLabelSource;
        SegmentIndex = segmentIndex;
    }

    /// <summary>
    /// Child inputs in order; descends sub-folders.
    /// </summary>
    public IEnumerable<ISFInput> AllInputs()
    {
        foreach (IsfKnobNode c in Children)
            if (c.Input != null) yield return c.Input;
            else if (c.Folder != null)
                foreach (ISFInput g in c.Folder.AllInputs()) yield return g;
    }

    /// <summary>This folder, then every sub-folder, depth-first.</summary>
    public IEnumerable<IsfKnobFolder> AllFolders()
    {
        yield return this;
        foreach (IsfKnobNode c in Children)
            if (c.Folder != null)
                foreach (IsfKnobFolder folder in c.Folder.AllFolders()) yield return folder;
    }
}

public sealed class IsfKnobTree
{
    public List<IsfKnobNode> Root { get; } = [];

    public bool HasFolders => Root.Any(n => n.Folder != null);

    public static IsfKnobTree Build(IEnumerable<ISFInput> inputs)
    {
        var tree = new IsfKnobTree();
        var byKey = new Dictionary<string, IsfKnobFolder>(StringComparer.Ordinal);
        // A null sequence or null entries are tolerated; inputs without NAME are left out of the
        // tree.
        foreach (ISFInput input in inputs ?? [])
        {
            if (input?.NAME == null) continue;
            // The null-forgiving operator only silences the compiler; a null group yields no
            // segments and the input goes to the root.
            string raw = input.LsGroup!;
            IReadOnlyList<string> segs = IsfGroupPath.Primary(raw);
            if (segs.Count == 0) { tree.Root.Add(IsfKnobNode.Of(input)); continue; }
            List<IsfKnobNode> level = tree.Root;
            for (int i = 0; i < segs.Count; i++)
            {
                // Each prefix ("A", then "A/B") is its own folder, so siblings sharing a prefix
                // merge under one parent.
                List<string> projection = segs.Take(i + 1).ToList();
                string key = IsfGroupPath.Key(projection);
                if (!byKey.TryGetValue(key, out IsfKnobFolder? folder))
                {
                    // The first input to reach a folder supplies its label source, so later
                    // inputs' localized labels for the same path are not used.
                    folder = new IsfKnobFolder(projection, raw, i);
                    byKey[key] = folder;
                    level.Add(IsfKnobNode.Of(folder));
                }
                level = folder.Children;
            }
            // Inputs keep declaration order within their folder, while folders are placed where
            // first met.
            level.Add(IsfKnobNode.Of(input));
        }
        return tree;
    }

    /// <summary>Every folder in the tree, depth-first.</summary>
    public IEnumerable<IsfKnobFolder> AllFolders() =>
        Root.Where(n => n.Folder != null).SelectMany(n => n.Folder!.AllFolders());
}
