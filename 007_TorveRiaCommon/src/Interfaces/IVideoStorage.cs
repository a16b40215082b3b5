using System;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IVideoStorage : IDisposable
    {
        void AddVideo(IVideoInfo videoInfo);

        /// <summary>
        ///     checks if video info with given guid has already been added
        ///     if yes returns video info otherwise returns null
        /// </summary>
        IVideoInfo FindVideo(Guid guid);

        public void SaveToXml(XmlDocument document);

        public void LoadFromFile(XmlDocument document);
    }
}
