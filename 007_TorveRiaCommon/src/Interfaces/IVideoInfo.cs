/*
 * Video entry identified by hash and Guid, with an images directory and XML save.
 */
using System;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IVideoInfo
    {
        string Hash { get; }

        Guid Guid { get; }

        string ImagesDirectory { get; }

        public void SaveToXml(XmlDocument document, XmlNode node);
    }
}
