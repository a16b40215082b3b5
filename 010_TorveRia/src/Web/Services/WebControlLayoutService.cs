using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace TorveRia.Web.Services;

/// <summary>
/// One tile's place in the canvas: its column group, order within that group, its grid footprint,
/// an optional user-given name, and whether it is switched off entirely.
/// </summary>
public sealed record TileLayout(string Key, string Group, int Order, int W, int H, string? Name = null, bool Hidden = false);

/// <summary>
/// The web canvas's tile arrangement, read from and written back into the current project
/// document's root element rather than a separate file of its own.
/// </summary>
public sealed class WebControlLayoutService : IWebControlLayoutService
{
    /// <summary>
    /// Looked up as a direct child of the project's root element.
    /// </summary>
    const string NodeName = "webcontrols";

    readonly ICurrentLsProjectService _projectService;

    public WebControlLayoutService(ICurrentLsProjectService projectService)
    {
        _projectService = projectService;
    }

    public IReadOnlyList<TileLayout> Load()
    {
        ILSProject? project = _projectService.CurrentProject;

        // No project, no root element or no node all give an empty layout.
        XmlNode? node = project?.XmlDocument.DocumentElement?.SelectSingleNode(NodeName);
        if (node is null)
            return Array.Empty<TileLayout>();

        List<TileLayout> tiles = [];

        foreach (XmlElement tile in node.ChildNodes.OfType<XmlElement>())
        {
            if (tile.Name != "tile")
                continue;

            string key = tile.GetAttribute("key");
            if (string.IsNullOrEmpty(key))
                continue;

            string group = tile.GetAttribute("group");
            // An order that fails to parse becomes 0.
            int.TryParse(tile.GetAttribute("order"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int order);

            // Missing or unparseable width defaults to 1; the clamp below then holds width to 1..4
            // and height to 1..3, so w="9" loads as 4.
            if (!int.TryParse(tile.GetAttribute("w"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int w))
                w = 1;

            if (!int.TryParse(tile.GetAttribute("h"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int h))
                h = 1;

            string name = tile.GetAttribute("name");
            bool hidden = string.Equals(tile.GetAttribute("hidden"), "1", StringComparison.Ordinal);

            // An empty or missing group falls back to "fx".
            tiles.Add(new TileLayout(key, string.IsNullOrEmpty(group) ? "fx" : group, order,
                                     Math.Clamp(w, 1, 4), Math.Clamp(h, 1, 3),
                                     string.IsNullOrEmpty(name) ? null : name, hidden));
        }

        return tiles;
    }

    public void Save(IEnumerable<TileLayout> tiles)
    {
        ILSProject? project = _projectService.CurrentProject;
        if (project is null)
            return;

        XmlDocument doc = project.XmlDocument;
        // Assumes the project document has a root element.
        XmlElement root = doc.DocumentElement!;

        // The whole node is replaced on every save, so tiles left out of the list disappear from
        // the project.
        if (root.SelectSingleNode(NodeName) is XmlElement existing)
            root.RemoveChild(existing);

        XmlElement node = doc.CreateElement(NodeName);
        // Only the in-memory document changes; writing the project to disk happens elsewhere.
        root.AppendChild(node);

        foreach (TileLayout tile in tiles)
        {
            XmlElement element = doc.CreateElement("tile");
            element.SetAttribute("key", tile.Key);
            element.SetAttribute("group", tile.Group);
            // Width and height are written unclamped; Load clamps them on the way back in.
            element.SetAttribute("order", tile.Order.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("w", tile.W.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("h", tile.H.ToString(CultureInfo.InvariantCulture));

            // Only written for a named tile; Load treats an absent attribute and an empty one
            // identically.
            if (!string.IsNullOrWhiteSpace(tile.Name))
                element.SetAttribute("name", tile.Name.Trim());

            // Only written when set, so a layout without anything switched off keeps its shape.
            if (tile.Hidden)
                element.SetAttribute("hidden", "1");

            node.AppendChild(element);
        }
    }

    public void Reset()
    {
        ILSProject? project = _projectService.CurrentProject;

        XmlElement? root = project?.XmlDocument.DocumentElement;

        // Removing the node makes the next Load return an empty list.
        if (root?.SelectSingleNode(NodeName) is XmlElement existing)
            root.RemoveChild(existing);
    }
}
