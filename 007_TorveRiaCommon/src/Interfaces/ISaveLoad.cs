/*
 * XML persistence of an object against a given document and node.
 */
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface ISaveLoad
    {
        public void SaveToXml(XmlDocument document, XmlNode node);

        public void LoadFromXml(XmlDocument document, XmlNode node);
    }
}
