/*
 * Holds one composition: its id, name, notes, duration clock and layer tree, written as attributes
 * and "layer" children of an element the caller supplies. Play, Pause, Seek and Stop forward to
 * the TimeState that the layer tree shares. A reset event lets Join block until Stop.
 * FindPropertyValue and matte resolution walk the tree through Composition.GetAllTimelineEffects,
 * and the render and preview members do nothing. LoadFromXml builds a new tree and links matte
 * sources only after every layer exists, then replaces Composition.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Media.Imaging;
using System.Xml;
using NorraNia.Effects;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;

namespace NorraNia.LightStream.MediaItems
{
    /// <summary>
    /// A composition of the project's media library: its id, name, duration, play clock and layer tree.
    /// Rendering the layers to pixels and DMX is the engine's; Render and the preview are left to it.
    /// </summary>
    public class MediaItemComposition : IMediaItemComposition
    {
        /// <summary>
        /// Starts signaled, so Join returns at once for an item that was never played.
        /// </summary>
        private readonly ManualResetEventSlim _stopped = new(true);

        public MediaItemComposition()
        {
            TimeManagerContainer = new TimeManagerContainer();
            // The tree gets this container's TimeState, so the item and its layers run on one
            // clock.
            Composition = ProjectMediaLibrary.GetDefaultComposition(ResampleMode.Automatic, TimeManagerContainer.TimeState);
        }

        public int ID { get; set; }

        public string Header { get; set; } = string.Empty;

        public string Comments { get; set; } = string.Empty;

        public IComposition Composition { get; set; }

        public TimeManagerContainer TimeManagerContainer { get; }

        ITimeManagerContainer IMediaItem.TimeManagerContainer => TimeManagerContainer;

        public ITimeWorld TimeWorld => TimeManagerContainer.TimeWorld;

        public ITimeWindowData TimeWindowData => null!;

        public ILoadProgressReporter ProgressReporter { get; set; } = null!;

        /// <summary>
        /// Falls back to Automatic when Composition holds another IComposition type.
        /// </summary>
        public ResampleMode ResampleMode => (Composition as Composition)?.ResampleMode ?? ResampleMode.Automatic;

        public Size TextureSize { get; private set; }

        public IPreviewImage PreviewImage => null!;

        public WriteableBitmap ImageData => null!;

        public bool RenderEnable { get; set; }

        public bool NeedPreview => false;

        public TimeSpan PreviewTimeSpan => TimeSpan.Zero;

        public void Play(DateTime startDateTime)
        {
            // Unsignals the event so Join blocks until the next Stop.
            _stopped.Reset();
            TimeManagerContainer.TimeState.Start(startDateTime);
        }

        public void Pause() => TimeManagerContainer.TimeState.Pause();

        public void Seek(TimeSpan elapsed) => TimeManagerContainer.TimeState.Seek(elapsed);

        public void Stop()
        {
            TimeManagerContainer.TimeState.Stop();
            // Releases any caller waiting in Join.
            _stopped.Set();
        }

        public void StopMoved() => Stop();

        /// <summary>
        /// Waits with no timeout.
        /// </summary>
        public void Join() => _stopped.Wait();

        public void Resize(Size textureSize, ResampleMode resampleMode)
        {
            TextureSize = textureSize;
            // Only the concrete Composition holds a resample mode; other types keep only the
            // texture size.
            if (Composition is Composition c)
                c.ResampleMode = resampleMode;
        }

        // The pixels of the layers are drawn by the engine's renderer.
        public void Render() { }
        public void Render(IRenderArgs args) { }
        public void CommitChannels() { }
        public void RenderPreview(IRenderArgs args) { }

        public IPropertyValueBase? FindPropertyValue(Guid guid)
        {
            if (Composition is not Composition c)
                return null;
            // Depth-first search. The first property with a matching GUID wins, and a 2D effect's
            // transform values are checked after its property-manager items.
            foreach (var item in c.GetAllTimelineEffects())
            {
                if (item.Effect == null) continue;
                var leaves = item.Effect.PropertyManager.Items.OfType<IPropertyValueBase>();
                if (item.Effect is Effect2D e2d)
                    leaves = leaves.Concat(e2d.Transform.Values);
                if (leaves.FirstOrDefault(p => p.GUID == guid) is { } found)
                    return found;
            }
            return null;
        }

        /// <summary>A copy with copies of its layers; the id and name are the caller's to set.</summary>
        public object Clone()
        {
            // The copy has its own clock and container, takes only the duration from this one, and
            // keeps ID at 0.
            var copy = new MediaItemComposition { Header = Header, Comments = Comments };
            copy.TimeManagerContainer.TimeWorld.World = TimeWorld.World;
            // The loop copies only top-level elements.
            if (Composition is Composition c && copy.Composition is Composition target)
                foreach (var el in c.Elements)
                    target.Elements.Add((ICompositionElement)el.Clone());
            return copy;
        }

        public void SaveToXml(XmlDocument document, XmlNode xmlNode, SaveOptions options)
        {
            var node = (XmlElement)xmlNode;
            node.SetAttribute("id", ID.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("header", Header);
            node.SetAttribute("comments", Comments);
            // Stored as ticks (100 ns); one minute is written as 600000000.
            node.SetAttribute("duration", TimeWorld.World.Ticks.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("resample", ResampleMode.ToString());
            if (Composition is not Composition c)
                return;
            // Only top-level TimelineEffectItem elements are written; other element types are
            // skipped.
            foreach (var item in c.Elements.OfType<TimelineEffectItem>())
            {
                var layer = document.CreateElement("layer");
                item.SaveToXml(document, layer, options);
                node.AppendChild(layer);
            }
        }

        public void LoadFromXml(XmlDocument document, XmlNode xmlNode)
        {
            var node = (XmlElement)xmlNode;
            // int.Parse throws on a missing or non-numeric id, whereas duration and resample fall
            // back.
            ID = int.Parse(node.GetAttribute("id"), CultureInfo.InvariantCulture);
            Header = node.GetAttribute("header");
            Comments = node.GetAttribute("comments");
            // A missing or bad duration keeps TimeWorld's one-minute default.
            if (long.TryParse(node.GetAttribute("duration"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
                TimeManagerContainer.TimeWorld.World = TimeSpan.FromTicks(ticks);
            // On failure, resample keeps the enum's default value.
            Enum.TryParse<ResampleMode>(node.GetAttribute("resample"), out var resample);
            // Built apart and assigned only at the end, so an exception while reading layers
            // leaves the previous tree in place.
            var composition = ProjectMediaLibrary.GetDefaultComposition(resample, TimeManagerContainer.TimeState);
            var mattes = new List<(TimelineEffectItem Item, string SourceId)>();
            foreach (XmlElement layer in node.SelectNodes("layer")!)
            {
                var item = new TimelineEffectItem();
                item.LoadFromXml(document, layer);
                composition.Elements.Add(item);
                if (layer.HasAttribute("matteSource"))
                    mattes.Add((item, layer.GetAttribute("matteSource")));
            }
            // Matte sources name a layer of the same composition, so they are joined once all are read.
            foreach (var (item, sourceId) in mattes)
                item.TrackMatteSource = composition.GetAllTimelineEffects()
                    .Select(i => i.Effect).OfType<Effect2D>().FirstOrDefault(e => e.Id == sourceId);
            // Swaps in the new tree.
            Composition = composition;
        }

        /// <summary>
        /// Calling Join after this throws ObjectDisposedException.
        /// </summary>
        public void Dispose() => _stopped.Dispose();
    }
}
