using System.Xml;

namespace TorveRia.Common.Interfaces
{
    /// <summary>
    /// Project-scoped user preferences persisted in the project .xml file.
    /// Lives on <see cref="ILSProject"/>.
    /// </summary>
    public interface IProjectPreferences
    {
        /// <summary>
        /// Mask export settings stored with the project.
        /// </summary>
        IFixturesMaskExportProperties FixturesMaskExportProperties { get; }

        /// <summary>Last folder used to export the project's point cloud.</summary>
        string? LastExportFolder { get; set; }

        /// <summary>Last active engine camera index.</summary>
        int LastCameraIndex { get; set; }

        /// <summary>
        /// Writes these preferences into the project document.
        /// </summary>
        void SaveToXml(XmlDocument document);
        void LoadFromXml(XmlDocument document);
    }
}
