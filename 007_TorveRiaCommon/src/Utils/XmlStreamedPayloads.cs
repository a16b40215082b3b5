using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Large element bodies (embedded media, caches) that are written straight into the output
    /// stream when the document is saved, instead of being held in the XmlDocument.
    /// </summary>
    public sealed class XmlStreamedPayloads
    {
        private readonly Dictionary<XmlElement, Action<XmlWriter>> _payloads = new Dictionary<XmlElement, Action<XmlWriter>>();

        public int Count => _payloads.Count;

        /// <summary>On save, <paramref name="write"/> writes the content of <paramref name="element"/>.</summary>
        public void Add(XmlElement element, Action<XmlWriter> write) => _payloads[element] = write;

        /// <summary>Writes <paramref name="doc"/> to <paramref name="stream"/>, filling in the streamed bodies.</summary>
        public static void WriteDocument(XmlDocument doc, Stream stream, XmlStreamedPayloads payloads)
        {
            using XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = false });
            foreach (XmlNode node in doc.ChildNodes)
                WriteNode(writer, node, payloads);
        }

        private static void WriteNode(XmlWriter writer, XmlNode node, XmlStreamedPayloads payloads)
        {
            if (node is XmlElement element && payloads._payloads.TryGetValue(element, out var write))
            {
                writer.WriteStartElement(element.Prefix, element.LocalName, element.NamespaceURI);
                foreach (XmlAttribute attribute in element.Attributes)
                    attribute.WriteTo(writer);
                write(writer);
                writer.WriteEndElement();
                return;
            }
            if (node is XmlElement parent)
            {
                writer.WriteStartElement(parent.Prefix, parent.LocalName, parent.NamespaceURI);
                foreach (XmlAttribute attribute in parent.Attributes)
                    attribute.WriteTo(writer);
                foreach (XmlNode child in parent.ChildNodes)
                    WriteNode(writer, child, payloads);
                if (parent.IsEmpty) writer.WriteEndElement(); else writer.WriteFullEndElement();
                return;
            }
            node.WriteTo(writer);
        }
    }
}
