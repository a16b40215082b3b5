/*
 * Holds one shader stage's source text and stage type, saves them as two XML attributes on a given
 * node, and reads them back. SaveToXml writes the stage as its invariant-culture integer value,
 * and LoadFromXml parses it back the same way. Loading leaves a property unchanged when its
 * attribute is absent. Clone returns a new instance with the same type and the same source string.
 */
using System;
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.Enums.Graphics
{
    public class ShaderData : ISaveLoad, ICloneable
    {
        public string ShaderSource { get; set; }
        public ShaderStageType ShaderType { get; set; }

        public void SaveToXml(XmlDocument document, XmlNode node)
        {
            XmlAttribute sourceNode = document.CreateAttribute("source");
            sourceNode.Value = ShaderSource;

            if (node.Attributes != null)
            {
                node.Attributes.Append(sourceNode);

                sourceNode = document.CreateAttribute("type");
                sourceNode.Value = ((int)ShaderType).ToString(CultureInfo.InvariantCulture);
                node.Attributes.Append(sourceNode);
            }
        }

        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            if (node.Attributes?[@"source"] != null)
            {
                ShaderSource = node.Attributes["source"].Value;
            }

            if (node.Attributes?[@"type"] != null)
            {
                // int.Parse throws FormatException if the type attribute is not an integer.
                ShaderType = (ShaderStageType)int.Parse(node.Attributes["type"].Value, CultureInfo.InvariantCulture);
            }
        }

        public object Clone()
        {
            return new ShaderData
            {
                ShaderType = ShaderType,
                ShaderSource = ShaderSource
            };
        }
    }
}
