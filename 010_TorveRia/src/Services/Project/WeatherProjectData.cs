/*
 * Reads and writes the weather settings as attributes and child elements of the "weather" element
 * under the project XML's root element. The element comes from LsProject.ReplaceNode. Each scalar
 * setting becomes an attribute, the header text becomes the text of a "headers" child, and each
 * field mapping becomes a "field" child. LoadFromXml reads the same layout back. Numbers go
 * through the invariant culture in both directions, so a file saved under one locale loads the
 * same under another.
 */
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services.Project;

/// <summary>
/// The project's weather settings for WEATHER triggers, kept in the "weather" node of the project XML: the
/// provider's place and key, polling, and a custom URL with its headers and field mappings.
/// </summary>
public sealed class WeatherProjectData : IWeatherProjectData
{
    private const string NodeName = "weather";

    public string City { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public bool PollingEnabled { get; set; }
    public int PollIntervalMinutes { get; set; } = 10;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string CustomUrl { get; set; } = string.Empty;
    public string CustomHeaders { get; set; } = string.Empty;
    public IList<WeatherFieldMapping> CustomFields { get; } = new List<WeatherFieldMapping>();

    public void SaveToXml(XmlDocument document)
    {
        XmlElement node = LsProject.ReplaceNode(document, NodeName);
        node.SetAttribute("city", City);
        node.SetAttribute("apiKey", ApiKey);
        // Load treats only "1" as true, so any other value, or a missing attribute, reads back as
        // polling off.
        node.SetAttribute("polling", PollingEnabled ? "1" : "0");
        node.SetAttribute("interval", PollIntervalMinutes.ToString(CultureInfo.InvariantCulture));
        node.SetAttribute("latitude", LsProject.Invariant(Latitude));
        node.SetAttribute("longitude", LsProject.Invariant(Longitude));
        node.SetAttribute("provider", Provider);
        node.SetAttribute("customUrl", CustomUrl);
        // One header a line: kept as text, where the line breaks survive.
        node.AppendChild(document.CreateElement("headers"))!.InnerText = CustomHeaders;
        foreach (WeatherFieldMapping field in CustomFields)
        {
            XmlElement e = (XmlElement)node.AppendChild(document.CreateElement("field"))!;
            e.SetAttribute("address", field.Address);
            e.SetAttribute("path", field.Path);
            e.SetAttribute("scale", LsProject.Invariant(field.Scale));
            e.SetAttribute("offset", LsProject.Invariant(field.Offset));
        }
    }

    public void LoadFromXml(XmlDocument document)
    {
        // Without a "weather" element the method returns at once and every property keeps its
        // current value; nothing is reset to defaults.
        if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement node) return;
        City = node.GetAttribute("city");
        ApiKey = node.GetAttribute("apiKey");
        PollingEnabled = node.GetAttribute("polling") == "1";
        // A missing or unparseable interval leaves PollIntervalMinutes as it was, for example the
        // default 10.
        if (int.TryParse(node.GetAttribute("interval"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int interval)) PollIntervalMinutes = interval;
        Latitude = Number(node, "latitude", 0);
        Longitude = Number(node, "longitude", 0);
        Provider = node.GetAttribute("provider");
        CustomUrl = node.GetAttribute("customUrl");
        CustomHeaders = node.SelectSingleNode("headers")?.InnerText ?? string.Empty;
        // Cleared first so that loading twice does not add the mappings a second time.
        CustomFields.Clear();
        // A field with no readable scale gets 1 and one with no readable offset gets 0; a missing
        // address or path reads as an empty string.
        foreach (XmlElement e in node.SelectNodes("field")!.OfType<XmlElement>())
            CustomFields.Add(new WeatherFieldMapping
            {
                Address = e.GetAttribute("address"), Path = e.GetAttribute("path"),
                Scale = Number(e, "scale", 1), Offset = Number(e, "offset", 0),
            });
    }

    /// <summary>
    /// GetAttribute yields an empty string for a missing attribute, which fails to parse, so a
    /// missing attribute and an unreadable one both give the fallback.
    /// </summary>
    private static double Number(XmlElement e, string name, double fallback) =>
        double.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : fallback;
}
