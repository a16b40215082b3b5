using System.Xml;
using NorraNia.MediaItems;
using TorveRia.Common.Interfaces;

namespace NorraNia.Manager
{
    /// <summary>The project's playlists.</summary>
    public interface IPlaylistService
    {
        IList<Playlist> Playlists { get; }

        void SaveToXml(XmlDocument document);

        void LoadFromXml(XmlDocument document, IProjectMediaLibrary library);
    }

    /// <summary>
    /// Holds the playlists of the current project; the project root saves and loads them with the project file
    /// under the "playlists" node (after the media library, whose compositions the items name).
    /// </summary>
    public class PlaylistService : IPlaylistService
    {
        public const string NodeName = "playlists";

        public IList<Playlist> Playlists { get; } = new List<Playlist>();

        public void SaveToXml(XmlDocument document)
        {
            var root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("project"))!;
            if (root.SelectSingleNode(NodeName) is XmlNode old)
                root.RemoveChild(old);
            var node = document.CreateElement(NodeName);
            foreach (var playlist in Playlists)
            {
                var e = document.CreateElement("playlist");
                playlist.SaveToXml(document, e);
                node.AppendChild(e);
            }
            root.AppendChild(node);
        }

        public void LoadFromXml(XmlDocument document, IProjectMediaLibrary library)
        {
            Playlists.Clear();
            if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement node)
                return;
            foreach (XmlElement e in node.SelectNodes("playlist")!)
            {
                var playlist = new Playlist();
                playlist.LoadFromXml(e, id => library?.FindMediaItem(id));
                Playlists.Add(playlist);
            }
        }
    }
}
