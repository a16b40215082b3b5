/*
 * Plain settings for a project save; the properties only hold values, and Collector can be set
 * only during object initialization.
 */
using TorveRia.Common.Utils;

namespace TorveRia.Common
{
    /// <summary> Параметры сохранения проекта. </summary>
    public class SaveOptions
    {
        public bool CollectProject { get; set; }

        public bool NewProject { get; set; }

        public ProjectCollector Collector { get; init; }

        public bool SaveVideoCache { get; set; }

        public XmlStreamedPayloads Streamed { get; set; }
    }
}
