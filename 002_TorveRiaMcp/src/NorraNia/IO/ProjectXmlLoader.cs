using System;
using System.IO;
using System.Xml;

namespace NorraNia.IO
{
    /// <summary>Reads a project file (.ls, XML) into a document.</summary>
    public static class ProjectXmlLoader
    {
        public static XmlDocument Load(string file)
        {
            XmlDocument document = new XmlDocument();
            using FileStream stream = File.OpenRead(file);
            document.Load(stream);
            return document;
        }
    }

    /// <summary>What the root element of a project file says: the version it was saved with and whether it is a demo.</summary>
    public sealed class ProjectFileHeader
    {
        public Version? Version { get; init; }

        public bool IsDemo { get; init; }
    }

    /// <summary>Reads only the root element of a project file (the rest is not parsed).</summary>
    public static class ProjectFileHeaderReader
    {
        public static ProjectFileHeader Read(string file)
        {
            using XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            reader.MoveToContent();
            string? version = reader.GetAttribute("version");
            string? demo = reader.GetAttribute("demo");
            return new ProjectFileHeader
            {
                Version = System.Version.TryParse(version, out Version? v) ? v : null,
                IsDemo = demo == "1" || string.Equals(demo, "true", StringComparison.OrdinalIgnoreCase),
            };
        }
    }
}
