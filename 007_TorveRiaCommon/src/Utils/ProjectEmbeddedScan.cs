/*
 * Measures what a project file carries inline as base64 text by streaming the XML once, recording
 * per-category counts and encoded lengths without decoding anything. A stack of open element names
 * gives each element and text node its parent context. A second stack of sceneitem type attributes
 * lets a <mesh> be recognised as legacy only under a type "5" item. Categories are created lazily
 * through a local helper and returned in enum order, only those actually found. Cancellation
 * propagates, while any other failure stops the scan and returns what was tallied so far.
 */
using System.Globalization;
using System.IO;
using System.Xml;

namespace TorveRia.Common.Utils;

/// <summary>Categories of embedded project content.</summary>
public enum ProjectEmbeddedKind
{
    /// <summary>
    /// Declaration order is also the order of Scan's result list, since the final loop walks
    /// Enum.GetValues.
    /// </summary>
    ProjectPreview, SplashImage, ScenePreviews, GdtfFiles, PointClouds, LegacyMeshes, Gif
}

public sealed class ProjectEmbeddedItem
{
    public ProjectEmbeddedItem(ProjectEmbeddedKind kind) { Kind = kind; }

    public ProjectEmbeddedKind Kind { get; }
    /// <summary>
    /// Setters are internal, so tallies change only inside this assembly, in practice during Scan.
    /// </summary>
    public int Count { get; internal set; }

    /// <summary>Encoded (base64) bytes across the items.</summary>
    public long Bytes { get; internal set; }

    /// <summary>LegacyMeshes only: total vertex count.</summary>
    public long Vertices { get; internal set; }

    /// <summary>PointClouds only: occurrences seen before id deduplication (Count is deduplicated).</summary>
    public int Copies { get; internal set; }

    /// <summary>ProjectPreview only: a snapshot text is stored in the project info.</summary>
    public bool ManualSnapshot { get; internal set; }
}

/// <summary>
/// Inspects the embedded payload of a project file (assets travel as base64 text in the
/// same XML document) without keeping the decoded bytes.
/// </summary>
public static class ProjectEmbeddedScan
{
    private const string GifBase64Signature = "R0lGOD";

    /// <summary>Items present in the file; a project preview with only a snapshot counts as one.</summary>
    public static IReadOnlyList<ProjectEmbeddedItem> Scan(string path, CancellationToken ct = default)
    {
        Dictionary<ProjectEmbeddedKind, ProjectEmbeddedItem> found = new();

        // Creates an item the first time a kind is touched, so the dictionary holds only kinds
        // that occurred.
        ProjectEmbeddedItem Get(ProjectEmbeddedKind k)
        {
            if (!found.TryGetValue(k, out ProjectEmbeddedItem? it)) found[k] = it = new ProjectEmbeddedItem(k);
            return it;
        }

        try
        {
            // The share flags allow scanning a file another process holds open for writing or
            // deletion. Ignoring DTDs and disabling character checks keeps unusual files from
            // failing early.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024))
            using (XmlReader xr = XmlReader.Create(fs, new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Ignore,
                CheckCharacters = false
            }))
            {
                 // Names of open non-empty elements. The top is the parent of a newly read element
                 // and the owner of a text node.
                 List<string> stack = new List<string>(64);
                // sceneitem type stack, to tell legacy type-5 meshes apart from current ones
                List<string> sceneStack = new List<string>();

                // meshDepth of zero or more means the reader is inside a legacy mesh. Until its
                // end tag, only <v> elements are counted and all other element and text handling
                // is skipped.
                long meshStart = -1; int meshDepth = -1; long meshVerts = 0;
                // Set while inside an <additional><data key="gdtf"> element, so only that
                // element's text counts as a GDTF file. The depth identifies the matching end tag.
                string? gdtfType = null; int gdtfDepth = -1;
                // Holds the id attribute of the latest <pointcloud>, read when its text arrives.
                string? cloudId = null;
                HashSet<string> distinct = new HashSet<string>(StringComparer.Ordinal);

                while (xr.Read())
                {
                    // Checked once per XML node, so even a large file stops promptly.
                    ct.ThrowIfCancellationRequested();
                    switch (xr.NodeType)
                    {
                        case XmlNodeType.Element:
                        {
                            string name = xr.LocalName;
                            int depth = xr.Depth;
                            // Read before this element is pushed, so it is the enclosing element.
                            string? parent = stack.Count > 0 ? stack[stack.Count - 1] : null;

                            if (meshDepth >= 0)
                            {
                                if (name == "v") meshVerts++;    // <mesh><v>x,y,z</v>
                            }
                            else if (name == "projectinfo")
                            {
                                // Each non-empty image attribute counts as one preview, with its
                                // length added as bytes.
                                string? img = xr.GetAttribute("image");
                                if (!string.IsNullOrEmpty(img))
                                {
                                    ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.ProjectPreview);
                                    it.Count++; it.Bytes += img.Length;
                                    NoteGif(img, Get);
                                }
                            }
                            else if (name == "mesh" && parent == "sceneitem" && sceneStack.Count > 0 && sceneStack[sceneStack.Count - 1] == "5")
                            {
                                // An empty <mesh/> still counts as a legacy mesh, but it never
                                // enters mesh mode because no end tag follows, so it adds no bytes
                                // or vertices.
                                if (!xr.IsEmptyElement) { meshStart = fs.Position; meshDepth = depth; meshVerts = 0; }
                                Get(ProjectEmbeddedKind.LegacyMeshes).Count++;
                            }
                            else if (name == "data" && parent == "additional" && string.Equals(xr.GetAttribute("key"), "gdtf", StringComparison.OrdinalIgnoreCase))
                            {
                                // The key attribute is compared case-insensitively, so "GDTF" also
                                // matches.
                                gdtfType = "gdtf";
                                gdtfDepth = depth;
                            }

                            if (name == "pointcloud") cloudId = xr.GetAttribute("id");

                            // Pushed for every sceneitem, with "" when the type is absent, so the
                            // pop at its end always removes the matching entry.
                            if (name == "sceneitem") sceneStack.Add(xr.GetAttribute("type") ?? string.Empty);

                            // Empty elements produce no EndElement node. Their sceneitem and GDTF
                            // state is unwound here instead, and they never go on the name stack.
                            if (xr.IsEmptyElement)
                            {
                                if (name == "sceneitem" && sceneStack.Count > 0) sceneStack.RemoveAt(sceneStack.Count - 1);
                                if (depth == gdtfDepth) { gdtfDepth = -1; gdtfType = null; }
                            }
                            else stack.Add(name);
                            break;
                        }
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                        {
                            // Text inside a legacy mesh, or outside any element, is ignored.
                            if (meshDepth >= 0 || stack.Count == 0) break;
                            string elem = stack[stack.Count - 1];
                            string? pelem = stack.Count > 1 ? stack[stack.Count - 2] : null;
                            if (elem == "snapshot" && pelem == "projectinfo")
                            {
                                // Sets ManualSnapshot and bytes but not Count. The final loop
                                // turns a preview with only a snapshot into a count of 1.
                                ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.ProjectPreview); it.ManualSnapshot = true;
                                it.Bytes += xr.Value.Length; NoteGif(xr.Value, Get);
                            }
                            else if (elem == "image" && pelem == "splashpersonalization")
                            {
                                ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.SplashImage);
                                it.Count++; it.Bytes += xr.Value.Length; NoteGif(xr.Value, Get);
                            }
                            else if (elem == "preview")
                            {
                                ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.ScenePreviews);
                                it.Count++; it.Bytes += xr.Value.Length; NoteGif(xr.Value, Get);
                            }
                            else if (elem == "pointcloud")
                            {
                                ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.PointClouds);
                                it.Copies++;
                                // Copies counts every occurrence and Count only new keys. Two
                                // entries with the same GUID give Copies 2 and Count 1, but their
                                // bytes are both added.
                                if (distinct.Add(CloudKey(cloudId, xr.Value))) it.Count++;   // undo may store the same cloud twice
                                it.Bytes += xr.Value.Length;
                            }
                            else if (elem == "data" && gdtfType != null)
                            {
                                ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.GdtfFiles);
                                it.Count++; it.Bytes += xr.Value.Length;
                            }
                            break;
                        }
                        case XmlNodeType.EndElement:
                        {
                            string name = xr.LocalName;
                            int depth = xr.Depth;
                            // Requiring the same depth keeps a nested element also named mesh from
                            // ending mesh mode early.
                            if (meshDepth == depth && name == "mesh")
                            {
                                ProjectEmbeddedItem it = Get(ProjectEmbeddedKind.LegacyMeshes);
                                // The size is the growth of the file stream position between the
                                // start and end tags. Because the reader pulls data ahead, this is
                                // approximate, and Math.Max keeps it from going negative.
                                it.Bytes += Math.Max(0, fs.Position - meshStart);
                                it.Vertices += meshVerts;
                                meshDepth = -1;
                            }
                            if (depth == gdtfDepth) { gdtfDepth = -1; gdtfType = null; }
                            if (name == "sceneitem" && sceneStack.Count > 0) sceneStack.RemoveAt(sceneStack.Count - 1);
                            // Pops for every end tag; empty elements were never pushed, so the
                            // stack stays aligned with open elements.
                            if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                            break;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Scanning is best-effort: a broken file simply shows fewer categories.
        }

        List<ProjectEmbeddedItem> result = new List<ProjectEmbeddedItem>();
        foreach (ProjectEmbeddedKind k in (ProjectEmbeddedKind[])Enum.GetValues(typeof(ProjectEmbeddedKind)))
        {
            if (!found.TryGetValue(k, out ProjectEmbeddedItem? it)) continue;
            // Kinds touched but left with no count are dropped, except a preview that has only a
            // snapshot.
            if (it.Count == 0 && !it.ManualSnapshot) continue;
            if (k == ProjectEmbeddedKind.ProjectPreview && it.Count == 0) it.Count = 1;
            result.Add(it);
        }
        return result;
    }

    /// <summary>Ids are written as GUIDs; otherwise a hash of the payload text is used.</summary>
    private static string CloudKey(string? id, string base64)
    {
        // GUID ids are normalised to 32 hex digits without hyphens, so the same id written in
        // another format matches. A missing, unparseable or all-zero id falls back to hashing the
        // payload.
        if (Guid.TryParse(id, out Guid guid) && guid != Guid.Empty) return guid.ToString("N");
        ulong h = 14695981039346656037UL;
        // A 64-bit FNV-1a hash over the UTF-16 characters of the payload.
        foreach (char c in base64) { h ^= c; h *= 1099511628211UL; }
        // Key shape is "c" + payload length + ":" + 16 hex digits. The colon means it can never
        // equal a 32-digit GUID key.
        return "c" + base64.Length.ToString(CultureInfo.InvariantCulture) + ":" + h.ToString("x16");
    }

    private static void NoteGif(string base64, Func<ProjectEmbeddedKind, ProjectEmbeddedItem> item)
    {
        // Leading quotes and whitespace are skipped before the case-sensitive prefix test. A match
        // adds to Gif on top of the caller's own kind, so the same bytes appear in both
        // categories.
        if (!base64.TrimStart('"', ' ', '\r', '\n', '\t').StartsWith(GifBase64Signature, StringComparison.Ordinal)) return;
        ProjectEmbeddedItem it = item(ProjectEmbeddedKind.Gif);
        it.Count++; it.Bytes += base64.Length;
    }
}
