/*
 * XML persistence against a node, where save options may be left out and then default to null.
 */
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface ISaveLoadArchive
    {
        public void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options = null);

        public void LoadFromXml(XmlDocument document, XmlNode node);
    }
}
