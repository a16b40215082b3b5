/*
 * Two contracts for playable media. The base item has an integer ID, a time container, and play,
 * stop and join calls. The composition item adds a composition, time world and window, comments
 * and a progress reporter. It also adds pause, seek, texture resize with a resample mode, and XML
 * persistence.
 */
using System;
using System.Drawing;
using System.Xml;
using TorveRia.Common.Enums;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common.Interfaces
{
    public interface IMediaItem : ICloneable, INamedObject, IDisposable
    {

        public void Play(DateTime startDateTime);

        public void Join();

        public void Stop();

        public void StopMoved();

        ITimeManagerContainer TimeManagerContainer { get; }

        public int ID { get; set; }
    }

    public interface IMediaItemComposition : IMediaItem, ICloneable, INamedObject, IDisposable, IRenderMediaItem, IPreview
    {

        public IComposition Composition { get; set; }

        public ITimeWorld TimeWorld { get; }

        public ITimeWindowData TimeWindowData { get; }

        public string Comments { get; set; }

        public ILoadProgressReporter ProgressReporter { get; set; }
        public void Pause();

        public void Seek(TimeSpan elapsed);

        public void LoadFromXml(XmlDocument document, XmlNode node);

        public void Resize(Size textureSize, ResampleMode resampleMode);

        public ResampleMode ResampleMode { get;}

        public void SaveToXml(XmlDocument document, XmlNode xmlNode, SaveOptions options);

        /// <summary>
        /// The result is nullable, so a Guid with no matching property value can yield null.
        /// </summary>
        public IPropertyValueBase? FindPropertyValue(Guid guid);
    }


}
