/*
 * ProjectPreferences writes its node under the project root with the export folder, camera index
 * and a nested "fixturesMaskExport" element, and hands that element to
 * FixturesMaskExportProperties for the mask settings. Both read back with fallbacks, so missing or
 * unparsable attributes still load.
 */
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services.Project;

/// <summary>The project's own preferences, kept in the "preferences" node of the project XML.</summary>
public sealed class ProjectPreferences : IProjectPreferences
{
    private const string NodeName = "preferences";

    public IFixturesMaskExportProperties FixturesMaskExportProperties { get; } = new FixturesMaskExportProperties();

    public string? LastExportFolder { get; set; }

    public int LastCameraIndex { get; set; }

    public void SaveToXml(XmlDocument document)
    {
        XmlElement node = LsProject.ReplaceNode(document, NodeName);
        // A null folder writes no attribute, and loading turns a missing attribute back into null.
        if (LastExportFolder != null) node.SetAttribute("lastExportFolder", LastExportFolder);
        node.SetAttribute("lastCameraIndex", LastCameraIndex.ToString(CultureInfo.InvariantCulture));
        XmlElement mask = document.CreateElement("fixturesMaskExport");
        node.AppendChild(mask);
        FixturesMaskExportProperties.SaveToXml(document, mask);
    }

    public void LoadFromXml(XmlDocument document)
    {
        // Without the node the current values are kept.
        if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement node) return;
        LastExportFolder = node.HasAttribute("lastExportFolder") ? node.GetAttribute("lastExportFolder") : null;
        // An unparsable or missing index becomes 0.
        LastCameraIndex = int.TryParse(node.GetAttribute("lastCameraIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) ? index : 0;
        // Without the mask element the mask settings keep their current values.
        if (node.SelectSingleNode("fixturesMaskExport") is XmlElement mask)
            FixturesMaskExportProperties.LoadFromXml(document, mask);
    }
}

/// <summary>Settings of the fixture-mask export, stored as attributes of their node.</summary>
public sealed class FixturesMaskExportProperties : IFixturesMaskExportProperties
{
    /// <summary>
    /// Starts from the defaults set by Reset.
    /// </summary>
    public FixturesMaskExportProperties() => Reset();

    public bool MaskExportPoints { get; set; }
    public bool MaskExportSpline { get; set; }
    public double MaskExportPointSize { get; set; }
    public double MaskExportSplineWidth { get; set; }
    public int MaskExportTextureWidth { get; set; }
    public int MaskExportTextureHeight { get; set; }
    public bool MaskExportTransparentBackground { get; set; }

    public void Reset()
    {
        MaskExportPoints = true;
        MaskExportSpline = false;
        MaskExportPointSize = 1;
        MaskExportSplineWidth = 1;
        MaskExportTextureWidth = 1920;
        MaskExportTextureHeight = 1080;
        MaskExportTransparentBackground = false;
    }

    public void SaveToXml(XmlDocument document, XmlNode node)
    {
        XmlElement e = (XmlElement)node;
        e.SetAttribute("points", MaskExportPoints ? "1" : "0");
        e.SetAttribute("spline", MaskExportSpline ? "1" : "0");
        // Doubles use the round-trip invariant format, so they parse back exactly.
        e.SetAttribute("pointSize", LsProject.Invariant(MaskExportPointSize));
        e.SetAttribute("splineWidth", LsProject.Invariant(MaskExportSplineWidth));
        e.SetAttribute("width", MaskExportTextureWidth.ToString(CultureInfo.InvariantCulture));
        e.SetAttribute("height", MaskExportTextureHeight.ToString(CultureInfo.InvariantCulture));
        e.SetAttribute("transparent", MaskExportTransparentBackground ? "1" : "0");
    }

    public void LoadFromXml(XmlDocument document, XmlNode node)
    {
        XmlElement e = (XmlElement)node;
        // Resetting first makes missing or unparsable attributes fall back to defaults, not to
        // earlier values.
        Reset();
        // Points stays on unless the attribute is exactly "0", so a missing one means on; spline
        // and transparent are on only for "1".
        MaskExportPoints = e.GetAttribute("points") != "0";
        MaskExportSpline = e.GetAttribute("spline") == "1";
        if (double.TryParse(e.GetAttribute("pointSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) MaskExportPointSize = d;
        if (double.TryParse(e.GetAttribute("splineWidth"), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) MaskExportSplineWidth = d;
        if (int.TryParse(e.GetAttribute("width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) MaskExportTextureWidth = i;
        if (int.TryParse(e.GetAttribute("height"), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) MaskExportTextureHeight = i;
        MaskExportTransparentBackground = e.GetAttribute("transparent") == "1";
    }
}
