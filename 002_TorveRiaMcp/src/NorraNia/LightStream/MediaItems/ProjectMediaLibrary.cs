/*
 * Keeps the project's list of compositions and stores them under a single "mediaLibrary" child of
 * the document root. When a composition is added or merged, it gets one more than the current
 * highest id and a name made unique through HeaderHelper. Saving replaces any existing node.
 * Loading first disposes and clears the list, then reads each "composition" child and checks for
 * cancellation between them. The last size passed to Resize is applied to compositions added
 * later.
 */
using System.Drawing;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.LightStream.MediaItems
{
    /// <summary>
    /// The project's compositions, kept in the project file under the "mediaLibrary" node.
    /// </summary>
    public class ProjectMediaLibrary : IProjectMediaLibrary
    {
        public const string NodeName = "mediaLibrary";

        /// <summary>
        /// Starts at 0×0. Only AddMediaItemComposition applies it to a new item; loaded and merged
        /// ones are not resized.
        /// </summary>
        private Size _size;

        public List<IMediaItemComposition> MediaItemCompositions { get; } = new();

        /// <summary>An empty layer tree playing on the given clock.</summary>
        public static Composition GetDefaultComposition(ResampleMode resampleMode, TimeState timeState)
            => new Composition(resampleMode, timeState);

        public void Resize(Size size)
        {
            _size = size;
            // Each composition keeps its own resample mode.
            foreach (var item in MediaItemCompositions)
                item.Resize(size, item.ResampleMode);
        }

        public IMediaItemComposition AddMediaItemComposition(string header)
        {
            // With ids 1, 4 and 2 the new id is 5; gaps are never reused. A blank name becomes
            // "Composition" before it is made unique.
            var item = new MediaItemComposition
            {
                ID = GetMaxID() + 1,
                Header = HeaderHelper.GetUniqueName(MediaItemCompositions, string.IsNullOrWhiteSpace(header) ? "Composition" : header),
            };
            item.Resize(_size, ResampleMode.Automatic);
            MediaItemCompositions.Add(item);
            return item;
        }

        public void Remove(Node node)
        {
            // A null node, or a tag that is not a composition, does nothing; a removed item is not
            // disposed.
            if (node?.Tag is IMediaItemComposition item)
                MediaItemCompositions.Remove(item);
        }

        /// <summary>
        /// Returns 0 for an empty list, so the first composition gets id 1.
        /// </summary>
        public int GetMaxID() => MediaItemCompositions.Count == 0 ? 0 : MediaItemCompositions.Max(c => c.ID);

        /// <summary>Adds the compositions of another library with new ids after this one's.</summary>
        public void Merge(IProjectMediaLibrary library)
        {
            // Iterates a snapshot; items are added by reference, renumbered in place, and not
            // removed from the other library.
            foreach (var item in library.MediaItemCompositions.ToList())
            {
                // Recomputed on each pass, so with a current maximum of 3, two merged items get 4
                // and 5.
                item.ID = GetMaxID() + 1;
                item.Header = HeaderHelper.GetUniqueName(MediaItemCompositions, item.Header);
                MediaItemCompositions.Add(item);
            }
        }

        public IMediaItemComposition? FindMediaItem(int id) => MediaItemCompositions.FirstOrDefault(c => c.ID == id);

        /// <summary>By id when the text is a number, else by name.</summary>
        public IMediaItemComposition? FindMediaItem(string idOrHeader)
        {
            if (string.IsNullOrWhiteSpace(idOrHeader))
                return null;
            // A number that matches no id falls through to the name search, so a composition named
            // "7" is still found when no id 7 exists.
            if (int.TryParse(idOrHeader.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int id) && FindMediaItem(id) is { } byId)
                return byId;
            return MediaItemCompositions.FirstOrDefault(c => string.Equals(c.Header, idOrHeader.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public void CreateNewProject(int countOfDefaultComposition = 5)
        {
            // Disposes the old items first; the default makes five, with ids 1 to 5 and unique
            // names based on "Composition".
            Clear();
            for (int i = 0; i < countOfDefaultComposition; i++)
                AddMediaItemComposition("Composition");
        }

        public void SaveLibrary(XmlDocument document, SaveOptions options) => SaveToXml(document, options);

        public void SaveToXml(XmlDocument document, SaveOptions options)
        {
            // Creates a "project" root when the document is empty.
            var root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("project"))!;
            // Removing the old node stops repeated saves from stacking copies; the new node goes
            // last under the root.
            if (root.SelectSingleNode(NodeName) is XmlNode old)
                root.RemoveChild(old);
            var node = document.CreateElement(NodeName);
            foreach (var item in MediaItemCompositions)
            {
                var child = document.CreateElement("composition");
                item.SaveToXml(document, child, options);
                node.AppendChild(child);
            }
            root.AppendChild(node);
        }

        public void LoadFromXml(XmlDocument document, ILoadProgressReporter progressReporter)
        {
            Clear();
            if (document.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement node)
                return;
            foreach (XmlElement child in node.SelectNodes("composition")!)
            {
                // A cancellation throws here and keeps the compositions read so far.
                progressReporter?.ThrowIfCancellationRequested();
                var item = new MediaItemComposition { ProgressReporter = progressReporter! };
                item.LoadFromXml(document, child);
                MediaItemCompositions.Add(item);
            }
        }

        /// <summary>
        /// The path is taken as an id or a name.
        /// </summary>
        public void TryGet(string path, out IMediaItemComposition? mediaItemComposition)
            => mediaItemComposition = FindMediaItem(path);

        private void Clear()
        {
            // Disposing releases each composition's Join event before the list is emptied.
            foreach (var item in MediaItemCompositions)
                item.Dispose();
            MediaItemCompositions.Clear();
        }

        public void Dispose() => Clear();
    }
}
