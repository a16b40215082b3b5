/*
 * Fixtures and manufacturers kept as settable lists, with a default fixture, an add method,
 * clearing, and XML save and load against a given node.
 */
using System.Collections.Generic;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IFixtureLibrary
    {
        public List<IFixture> fixtures { get; set; }
        public List<IManufacturer> manufacturers { get; set; }
        public IFixture DefaultFixture { get; }

        public void Add(IFixture fix);

        public void SaveToXml(XmlDocument document, XmlNode publicNode);

        public void LoadFromXml(XmlDocument document, XmlNode node);
        public void Clear();
    }
}
