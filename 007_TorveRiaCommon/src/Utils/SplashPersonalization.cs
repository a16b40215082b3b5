using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace TorveRia.Common.Utils;

/// <summary>Splash personalization: a square image, a title and a subtitle.</summary>
public sealed record SplashPersonalizationData(byte[] Image, string Title, string Subtitle);

/// <summary>
/// Per-project personalization for the startup splash: a square image, a short
/// title and a subtitle under it. The pending value is held in
/// <see cref="Current"/>.
/// </summary>
public static class SplashPersonalization
{
    /// <summary>Displayed square panel side.</summary>
    public const int PanelSide = 500;

    /// <summary>Longest side of the source image that is kept.</summary>
    public const int MaxImageSide = 1000;

    /// <summary>Display caps for the title and the subtitle.</summary>
    public const int TitleMaxLength = 20;

    public const int SubtitleMaxLength = 50;

    /// <summary>Largest accepted source image, in bytes.</summary>
    public const long SourceImageMaxBytes = 1024L * 1024L;

    /// <summary>Element name under the head.</summary>
    public const string NodeName = "splashpersonalization";
    const string ImageNodeName = "image";

    /// <summary>Sidecar files next to the project, read as a fallback by
    /// <see cref="TryLoadFromProject"/>.</summary>
    public const string ProjectImageFileName = "SplashScreen.jpg";

    public const string ProjectDataFileName = "SplashScreen.json";

    static SplashPersonalizationData _current;

    /// <summary>The pending personalization, or null when there is none.
    /// Setting a different value raises <see cref="Changed"/>.</summary>
    public static SplashPersonalizationData Current
    {
        get => _current;
        set
        {
            // Only a different reference counts as a change, so assigning a new record with equal
            // contents still raises Changed, while assigning the same instance again raises
            // nothing.
            if (ReferenceEquals(_current, value))
                return;

            // The field is stored before the event fires, so handlers that read Current see the
            // new value.
            _current = value;
            Changed?.Invoke();
        }
    }

    /// <summary>Raised when the personalization changes.</summary>
    public static event Action Changed;

    // === Text policy ------------------------------------------------------

    /// <summary>Punctuation allowed in the title and the subtitle, besides
    /// letters, digits and ordinary spaces: №, the period, comma and hyphen.</summary>
    public const string AllowedPunctuation = "№.,-";

    public static bool IsAllowedChar(char c) =>
        char.IsLetterOrDigit(c) || c == ' ' || AllowedPunctuation.IndexOf(c) >= 0;

    /// <summary>Drops every character this splash doesn't print. Tabs and line
    /// breaks become plain spaces; any other character that is not allowed is
    /// removed.</summary>
    public static string StripDisallowed(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        StringBuilder stripped = null;
        for (int i = 0; i < text.Length; i++)
        {
            // Tabs and line breaks are mapped to a space before the allowed-character check, so
            // they survive as spaces instead of being dropped.
            char c = text[i] is '\t' or '\n' or '\r' ? ' ' : text[i];
            bool keep = IsAllowedChar(c);

            if (stripped is null)
            {
                // A string that needs no change is returned as the same instance, with no builder
                // allocated.
                if (keep && c == text[i])
                    continue; // Nothing removed yet, no allocation up to now.

                // The first change copies the untouched prefix text[0..i) into the builder, and
                // every later character goes through the builder.
                stripped = new StringBuilder(text.Length).Append(text, 0, i);
            }

            if (keep)
                stripped.Append(c);
        }

        return stripped?.ToString() ?? text;
    }

    /// <summary>Keeps only <see cref="IsAllowedChar"/> characters, trims the
    /// result and caps it at <paramref name="maxLength"/>.</summary>
    public static string Clean(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Trimming happens after stripping, so spaces left behind by removed characters at either
        // end are trimmed too. The cap applies last, so "  a\tb  " with a cap of 2 gives "a ".
        string allowed = StripDisallowed(text).Trim();
        return allowed.Length <= maxLength ? allowed : allowed.Substring(0, maxLength);
    }

    public static void Apply(byte[] imageBytes, string title, string subtitle)
    {
        // A null image keeps the current image and replaces only the texts. With no image given
        // and none current, this throws and Current stays as it was.
        Current = new SplashPersonalizationData(
            imageBytes ?? (_current?.Image ?? throw new InvalidOperationException("Splash personalization requires an image.")),
            Clean(title, TitleMaxLength),
            Clean(subtitle, SubtitleMaxLength));
    }

    public static void Reset() => Current = null;

    // === XML =================================================================

    /// <summary>Writes the element under &lt;head&gt;. No-op when there is
    /// no image to write.</summary>
    public static void WriteTo(XmlDocument doc, XmlNode head, SplashPersonalizationData data)
    {
        // An empty image writes nothing, which matches Make, where an empty image reads back as
        // null.
        if (data is null || data.Image.Length == 0)
            return;

        var node = doc.CreateElement(NodeName);
        node.SetAttribute("title", data.Title);
        node.SetAttribute("subtitle", data.Subtitle);

        var imageNode = doc.CreateElement(ImageNodeName);
        imageNode.InnerText = Convert.ToBase64String(data.Image);
        node.AppendChild(imageNode);

        head.AppendChild(node);
    }

    /// <summary>Reads the element back. Null when the project has none or it is
    /// unreadable; a project without a splash element is normal, not an error.</summary>
    public static SplashPersonalizationData ReadFrom(XmlNode head)
    {
        try
        {
            // A missing element and any parse or base64 failure all come back as null rather than
            // an exception.
            if (head?.SelectSingleNode(NodeName) is not XmlElement node)
                return null;

            var imageText = node.SelectSingleNode(ImageNodeName)?.InnerText;
            return Make(imageText, node.GetAttribute("title"), node.GetAttribute("subtitle"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Reads <c>&lt;splashpersonalization&gt;</c> directly from the
    /// project file header, without loading the whole project.</summary>
    public static SplashPersonalizationData TryReadFromProjectFile(string projectFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(projectFile) || !File.Exists(projectFile))
                return null;

            // FileShare.ReadWrite lets the header be read while another process still has the
            // project open for writing.
            using var stream = new FileStream(projectFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
            using var reader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Ignore };

            // Only a root <head> that has children is searched. Any other root means there is no
            // splash.
            if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != "head" || reader.IsEmptyElement)
                return null;

            reader.Read(); // into <head>
            while (true)
            {
                // Text, whitespace and comments are skipped one by one, and reaching </head> ends
                // the search with null.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    if (reader.NodeType == XmlNodeType.EndElement || !reader.Read())
                        return null;

                    continue;
                }

                // An <info> element is skipped as a whole, subtree included. It is the only
                // element allowed to come before the splash.
                if (reader.Name == "info")
                {
                    reader.Skip();
                    continue;
                }

                // Any other element ends the scan, so the splash is found only when it comes first
                // in <head>, possibly after <info>. This keeps the read from walking the whole
                // project.
                if (reader.Name != NodeName)
                    return null;

                string title = reader.GetAttribute("title") ?? string.Empty;
                string subtitle = reader.GetAttribute("subtitle") ?? string.Empty;
                string imageText = null;
                if (!reader.IsEmptyElement)
                {
                    using (var sub = reader.ReadSubtree())
                    {
                        while (sub.Read())
                        {
                            if (sub.NodeType == XmlNodeType.Element && sub.Name == ImageNodeName)
                            {
                                // Only the first <image> child counts, and reading stops there.
                                imageText = sub.ReadElementContentAsString();
                                break;
                            }
                        }
                    }
                }

                return Make(imageText, title, subtitle);
            }
        }
        catch
        {
            return null;
        }
    }

    static SplashPersonalizationData Make(string base64, string title, string subtitle)
    {
        if (string.IsNullOrWhiteSpace(base64))
            return null;

        // Invalid base64 throws here and is turned into null by the callers' catch blocks.
        byte[] image = Convert.FromBase64String(base64.Trim());
        return image.Length == 0
            ? null
            : new SplashPersonalizationData(image, Clean(title, TitleMaxLength), Clean(subtitle, SubtitleMaxLength));
    }

    /// <summary>
    /// Loads splash from the project header, falling back to the jpg+json
    /// sidecar if present. Returns null when neither is found.
    /// </summary>
    public static SplashPersonalizationData TryLoadFromProject(string projectFile) =>
        TryReadFromProjectFile(projectFile) ?? TryLoadSidecar(projectFile);

    static SplashPersonalizationData TryLoadSidecar(string projectFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(projectFile))
                return null;

            // The sidecar files are looked up in the project file's folder, not in the working
            // directory.
            string dir = Path.GetDirectoryName(Path.GetFullPath(projectFile));
            if (string.IsNullOrEmpty(dir))
                return null;

            string dataPath = Path.Combine(dir, ProjectDataFileName);
            string imagePath = Path.Combine(dir, ProjectImageFileName);
            // Both files have to exist. An image without its json, or json without its image,
            // gives null.
            if (!File.Exists(dataPath) || !File.Exists(imagePath))
                return null;

            using var doc = JsonDocument.Parse(File.ReadAllText(dataPath, Encoding.UTF8));
            var root = doc.RootElement;
            // A title that is missing or not a JSON string becomes empty rather than failing the
            // load.
            string title = root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                ? (t.GetString() ?? string.Empty)
                : string.Empty;
            string subtitle = root.TryGetProperty("subtitle", out var s) && s.ValueKind == JsonValueKind.String
                ? (s.GetString() ?? string.Empty)
                : string.Empty;

            byte[] image = File.ReadAllBytes(imagePath);
            if (image.Length == 0)
                return null;

            return new SplashPersonalizationData(
                image,
                Clean(title, TitleMaxLength),
                Clean(subtitle, SubtitleMaxLength));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The existing .ls project file passed as the second command-line
    /// argument, or null when there is none.
    /// </summary>
    public static string ProjectFileFromArgs(string[] args)
    {
        try
        {
            if (args is null || args.Length < 2)
                return null;

            string p = args[1];
            if (string.IsNullOrWhiteSpace(p))
                return null;

            // The extension check ignores case, so ".LS" is accepted.
            if (!string.Equals(Path.GetExtension(p), ".ls", StringComparison.OrdinalIgnoreCase))
                return null;

            return File.Exists(p) ? p : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Resolves the splash for startup: only from a project file given
    /// in the arguments, otherwise null.</summary>
    public static SplashPersonalizationData ResolveForStartup(string[] args)
    {
        string proj = ProjectFileFromArgs(args);
        if (proj != null)
            return TryLoadFromProject(proj);

        return null;
    }
}
