/*
 * Parses a plain-text third-party notices file into a Document: a title and intro, components with
 * metadata and notice text, and named license texts that components reference by key. A line of
 * the form "### Key: value" either opens a section or sets a component field. Lines of ten or more
 * '#' are skipped, and every other line joins the body of the open section. Cards groups the
 * parsed components for display. Document.FullLicenseText joins a component's notice with the
 * texts it references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorveRia.Common.Utils
{
    public static class ThirdPartyNotices
    {
        public const string FolderName = "Legal";
        public const string FileName = "ThirdPartyNotices.txt";

        public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FolderName, FileName);

        public static Document Load(string path) => Parse(File.ReadAllText(path, Encoding.UTF8));

        public static Document Parse(string content)
        {
            var doc = new Document();
            // CRLF is normalized to LF and a leading BOM is removed. Null content yields an empty
            // Document.
            var lines = (content ?? "").Replace("\r\n", "\n").TrimStart('\uFEFF').Split('\n');

            // kind names the open section. header stays true only while field lines directly
            // follow a section line, so component metadata is read only in that run.
            string kind = null;
            Component comp = null;
            string textKey = null;
            bool header = false;
            var body = new List<string>();

            // Trims blank lines from both ends of the collected body and stores it on the open
            // section. A component is added to Components only here, when the next section opens
            // or the input ends.
            void Flush()
            {
                while (body.Count > 0 && string.IsNullOrWhiteSpace(body[body.Count - 1]))
                    body.RemoveAt(body.Count - 1);
                while (body.Count > 0 && string.IsNullOrWhiteSpace(body[0]))
                    body.RemoveAt(0);
                var text = string.Join("\n", body);

                if (kind == "notices")
                    doc.Intro = text;
                else if (kind == "component" && comp != null)
                {
                    comp.Notice = text;
                    doc.Components.Add(comp);
                }
                else if (kind == "text" && textKey != null)
                    doc.Texts[textKey] = text;

                body.Clear();
            }

            foreach (var line in lines)
            {
                if (IsRule(line))
                    continue;

                // Example: after "### COMPONENT: Foo", the line "### Version: 1.2" sets Version.
                // If a plain line comes in between, header is cleared and the version line becomes
                // body text.
                if (TryField(line, out var key, out var value))
                {
                    if (key.Equals("NOTICES", StringComparison.OrdinalIgnoreCase))
                    {
                        Flush();
                        kind = "notices";
                        comp = null;
                        doc.Title = value;
                        header = true;
                        continue;
                    }
                    if (key.Equals("COMPONENT", StringComparison.OrdinalIgnoreCase))
                    {
                        Flush();
                        kind = "component";
                        comp = new Component { Name = value };
                        header = true;
                        continue;
                    }
                    if (key.Equals("LICENSE TEXT", StringComparison.OrdinalIgnoreCase))
                    {
                        Flush();
                        kind = "text";
                        comp = null;
                        textKey = value;
                        header = true;
                        continue;
                    }
                    // Unknown keys in the header run are dropped. Under NOTICES or LICENSE TEXT,
                    // comp is null, so field lines fall through into the body.
                    if (header && comp != null)
                    {
                        switch (key.ToLowerInvariant())
                        {
                            case "version": comp.Version = value; continue;
                            case "license": comp.License = value; continue;
                            case "website": comp.Website = value; continue;
                            case "source": comp.Source = value; continue;
                            case "files": comp.Files = value; continue;
                            case "group": comp.Group = value; continue;
                            case "role": comp.Role = value; continue;
                            case "texts":
                                comp.TextKeys = value.Split(',')
                                    .Select(s => s.Trim())
                                    .Where(s => s.Length > 0)
                                    .ToArray();
                                continue;
                            default:
                                continue;
                        }
                    }
                }

                // Lines before the first section line are dropped because kind is still null.
                header = false;
                if (kind != null)
                    body.Add(line);
            }

            Flush();
            return doc;
        }

        /// <summary>
        /// Keeps input order. A component with a Group joins the card of the first earlier
        /// component in that group, compared case-insensitively. One with an empty Group always
        /// gets its own card. For example, A(g1), B(""), C(G1) gives [A, C] and [B].
        /// </summary>
        public static List<List<Component>> Cards(IEnumerable<Component> components)
        {
            var result = new List<List<Component>>();
            var groups = new Dictionary<string, List<Component>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in components)
            {
                if (c.Group.Length > 0 && groups.TryGetValue(c.Group, out var card))
                    card.Add(c);
                else
                {
                    var fresh = new List<Component> { c };
                    if (c.Group.Length > 0)
                        groups[c.Group] = fresh;
                    result.Add(fresh);
                }
            }
            return result;
        }

        /// <summary>
        /// Cuts at the first " (" after index 0 and trims the result. For example, "Foo (patched)"
        /// becomes "Foo". A string starting with "(" becomes empty.
        /// </summary>
        private static string BeforeParen(string s)
        {
            if (s.StartsWith("(", StringComparison.Ordinal))
                return "";
            var i = s.IndexOf(" (", StringComparison.Ordinal);
            return (i > 0 ? s.Substring(0, i) : s).Trim();
        }

        private static bool IsRule(string line) => line.Length >= 10 && line.All(ch => ch == '#');

        /// <summary>
        /// Needs the "### " prefix and a colon after it. The key is the text before the first
        /// colon, so the value may itself contain colons. An empty key returns false, which leaves
        /// the line as body text.
        /// </summary>
        private static bool TryField(string line, out string key, out string value)
        {
            key = value = "";
            if (!line.StartsWith("### ", StringComparison.Ordinal))
                return false;
            var colon = line.IndexOf(':', 4);
            if (colon < 0)
                return false;
            key = line.Substring(4, colon - 4).Trim();
            value = line.Substring(colon + 1).Trim();
            return key.Length > 0;
        }

        /// <summary>
        /// Takes text from the first "http", matched case-insensitively, up to whitespace, ')', ';'
        /// or ','. It returns an empty string when there is none.
        /// </summary>
        private static string FirstUrl(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";
            var i = s.IndexOf("http", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                return "";
            var end = i;
            while (end < s.Length && !char.IsWhiteSpace(s[end]) && s[end] != ')' && s[end] != ';' && s[end] != ',')
                end++;
            return s.Substring(i, end - i);
        }

        public sealed class Component
        {
            public string Name { get; set; } = "";
            public string Version { get; set; } = "";
            public string License { get; set; } = "";
            public string Website { get; set; } = "";
            public string Source { get; set; } = "";
            public string Files { get; set; } = "";
            public IReadOnlyList<string> TextKeys { get; set; } = Array.Empty<string>();
            public string Notice { get; set; } = "";
            public string Group { get; set; } = "";
            public string Role { get; set; } = "";

            public string ShortName => BeforeParen(Name);
            public string ShortVersion => BeforeParen(Version);
            /// <summary>
            /// This is a substring test, so any license string containing "LGPL" in any case
            /// counts.
            /// </summary>
            public bool IsLgpl => License.IndexOf("LGPL", StringComparison.OrdinalIgnoreCase) >= 0;
            public string SourceUrl => FirstUrl(Source);
            public string WebsiteUrl => FirstUrl(Website);
        }

        public sealed class Document
        {
            public string Title { get; set; } = "";
            public string Intro { get; set; } = "";
            public List<Component> Components { get; } = new List<Component>();
            public Dictionary<string, string> Texts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Starts with the notice and appends each referenced text under a banner of 40 '=' on
            /// each side of the key. Keys with no entry in Texts are skipped.
            /// </summary>
            public string FullLicenseText(Component c)
            {
                var text = new StringBuilder(c.Notice);
                foreach (var key in c.TextKeys)
                {
                    if (Texts.TryGetValue(key, out var body))
                    {
                        text.Append("\n\n").Append('=', 40).Append(' ').Append(key).Append(' ')
                            .Append('=', 40).Append("\n\n");
                        text.Append(body);
                    }
                }
                return text.ToString();
            }
        }
    }
}
