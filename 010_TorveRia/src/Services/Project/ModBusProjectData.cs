/*
 * Writes the Modbus poll targets as "target" elements under the "modbus" node with
 * invariant-culture numbers, and reads them back into PollTargets.
 */
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Modbus;

namespace TorveRia.Services.Project;

/// <summary>The project's Modbus poll targets for MODBUS triggers, kept in the "modbus" node of the project XML.</summary>
public sealed class ModBusProjectData : IModBusProjectData
{
    private const string NodeName = "modbus";

    public IList<PollTarget> PollTargets { get; } = new List<PollTarget>();

    public void SaveToXml(XmlDocument document)
    {
        XmlElement node = LsProject.ReplaceNode(document, NodeName);
        foreach (PollTarget target in PollTargets)
        {
            XmlElement e = (XmlElement)node.AppendChild(document.CreateElement("target"))!;
            e.SetAttribute("host", target.Host);
            e.SetAttribute("port", target.Port.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("slave", target.SlaveId.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("register", target.Address.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("tag", target.Tag);
        }
    }

    public void LoadFromXml(XmlDocument document)
    {
        // Without the node the current targets stay; with it the list is cleared and rebuilt.
        if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement node) return;
        PollTargets.Clear();
        foreach (XmlElement e in node.SelectNodes("target")!.OfType<XmlElement>())
        {
            PollTarget target = new() { Tag = e.GetAttribute("tag") };
            if (e.HasAttribute("host")) target.Host = e.GetAttribute("host");
            // Values that fail to parse keep the PollTarget defaults: a slave of "300" exceeds the
            // byte range 0–255 and a register above 65535 exceeds ushort, so both are ignored.
            if (int.TryParse(e.GetAttribute("port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)) target.Port = port;
            if (byte.TryParse(e.GetAttribute("slave"), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte slave)) target.SlaveId = slave;
            if (ushort.TryParse(e.GetAttribute("register"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort register)) target.Address = register;
            PollTargets.Add(target);
        }
    }
}
