/*
 * Maps conditions to and from XML elements. The element's type attribute selects range, equal or
 * any, and child elements named sourceId and address, plus value or min and max, carry the fields.
 * FromXml reads the layout that ToXml writes. ToXml fills an element the caller supplies through
 * the Add extension, which appends one text child per field.
 */
using System.Globalization;
using System.Xml;

namespace TorveRia.Triggers.Conditions;

public static class ConditionFactory
{
    public static IAddressableCondition FromXml(XmlElement node)
    {
        // A missing or unrecognised type falls through the switch to the NotSupportedException
        // below.
        string type = node.GetAttribute("type");

        switch (type)
        {
            case "range":
                // The ! only silences nullability warnings: a missing child element makes
                // node[...] null, and reading InnerText then throws. min and max parse with the
                // invariant culture, so "1.5" reads the same on every machine.
                var range = new RangeCondition(node["sourceId"]!.InnerText, node["address"]!.InnerText,
                    double.Parse(node["min"]!.InnerText, CultureInfo.InvariantCulture),
                    double.Parse(node["max"]!.InnerText, CultureInfo.InvariantCulture));
                // Mode is optional: an absent attribute gives null, matching ToXml, which writes
                // it only when it is non-empty.
                range.Mode = node.HasAttribute("mode") ? node.GetAttribute("mode") : null;
                return range;

            case "equal":
                return new EqualCondition(node["sourceId"]!.InnerText, node["address"]!.InnerText,
                    node["value"]!.InnerText);

            case "any":
                return new AnyCondition(node["sourceId"]!.InnerText, node["address"]!.InnerText);
        }

        throw new NotSupportedException($"Unknown condition type '{type}'");
    }

    public static void ToXml(ICondition cond, XmlDocument doc, XmlElement node)
    {
        switch (cond)
        {
            case RangeCondition rc:
                node.SetAttribute("type", "range");
                if (!string.IsNullOrEmpty(rc.Mode))
                    node.SetAttribute("mode", rc.Mode);
                node.Add("sourceId", rc.SourceId);
                node.Add("address", rc.Address);
                // The invariant culture keeps the decimal separator a dot, so FromXml can parse
                // the value back.
                node.Add("min", rc.Min.ToString(CultureInfo.InvariantCulture));
                node.Add("max", rc.Max.ToString(CultureInfo.InvariantCulture));
                break;

            case EqualCondition ec:
                node.SetAttribute("type", "equal");
                node.Add("sourceId", ec.SourceId);
                node.Add("address", ec.Address);
                node.Add("value", ec.Value);
                break;

            case AnyCondition ac:
                node.SetAttribute("type", "any");
                node.Add("sourceId", ac.SourceId);
                node.Add("address", ac.Address);
                break;

            default:
                throw new NotSupportedException(cond.GetType().Name);
        }
    }

    private static void Add(this XmlElement parent, string name, string value)
    {
        // The child is created through the parent's owning document, since an element can be
        // appended only to nodes of the document that created it.
        var e = parent.OwnerDocument.CreateElement(name);
        e.InnerText = value;
        parent.AppendChild(e);
    }
}
