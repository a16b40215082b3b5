/*
 * Project list of media compositions, added by header and removed by node. Compositions are found
 * by integer id or by a string that is an id or a header. The library also reports the highest id,
 * merges another library, resizes, and loads and saves XML by two paths. CreateNewProject makes
 * five default compositions unless a count is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IProjectMediaLibrary : IDisposable
    {
        List<IMediaItemComposition> MediaItemCompositions { get; }

        void Resize(Size size);
        IMediaItemComposition AddMediaItemComposition(string header);

        void Remove(Node node);

        void LoadFromXml(XmlDocument document, ILoadProgressReporter progressReporter);

        int GetMaxID();

        void Merge(IProjectMediaLibrary library);
        IMediaItemComposition? FindMediaItem(int id);
        IMediaItemComposition? FindMediaItem(string idOrHeader);

        void CreateNewProject(int countOfDefaultComposition = 5);

        void SaveLibrary(XmlDocument document, SaveOptions options);

        void SaveToXml(XmlDocument document, SaveOptions options);

        /// <summary>
        /// The result comes back through a nullable out parameter rather than a return value.
        /// </summary>
        void TryGet(string path, out IMediaItemComposition? mediaItemComposition);
    }
}
