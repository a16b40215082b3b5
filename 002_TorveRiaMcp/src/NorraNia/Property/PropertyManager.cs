using System.Xml;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Property
{
    /// <summary>
    /// The parameters of an effect, in editor order, looked up by key. Saved as one child node per parameter.
    /// </summary>
    public class PropertyManager
    {
        private readonly List<IPropertyEntry> _items = new();

        public IReadOnlyList<IPropertyEntry> Items => _items;

        public T Add<T>(T entry) where T : IPropertyEntry
        {
            _items.Add(entry);
            return entry;
        }

        /// <summary>The entry with this key, searched through nested entries; null when none has it.</summary>
        public IPropertyEntry? Get(string key)
        {
            foreach (var item in _items)
            {
                var found = item.Find(key);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions options)
        {
            foreach (var item in _items)
            {
                var child = doc.CreateElement("property");
                item.SaveToXml(doc, child, options);
                node.AppendChild(child);
            }
        }

        /// <summary>Reads the stored values back onto the parameters of the same key; unknown keys are skipped.</summary>
        public void LoadFromXml(XmlDocument doc, XmlNode node)
        {
            foreach (XmlElement child in node.SelectNodes("property")!)
            {
                if (Get(child.GetAttribute("key")) is { } entry)
                    entry.LoadFromXml(doc, child);
            }
        }

        public void CopyTo(PropertyManager target)
        {
            foreach (var item in _items)
            {
                if (target.Get(item.Key) is { } other)
                    item.CopyTo(other);
            }
        }
    }
}
