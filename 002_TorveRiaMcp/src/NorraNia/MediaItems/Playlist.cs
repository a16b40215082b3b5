/*
 * Holds a named playlist of compositions and round-trips it through an XML element. Each
 * PlaylistItem pairs a composition with a start time, an end time and a repetition count, and
 * Playlist sums those items into TotalDuration. SaveToXml writes one "item" child per entry, with
 * the composition ID and the times as invariant-culture ticks. LoadFromXml reads them back and
 * resolves each ID through the caller's lookup function. Only Header raises PropertyChanged, and
 * only when its value actually changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace NorraNia.MediaItems
{
    /// <summary>A sequence of compositions played one after another, each its number of repetitions.</summary>
    public class Playlist : INamedObject, INotifyPropertyChanged
    {
        private string _header = string.Empty;

        public int ID { get; set; }

        public string Header
        {
            get => _header;
            set
            {
                // An equal value returns early, so assigning the same header fires no event.
                if (_header == value) return;
                _header = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Header)));
            }
        }

        /// <summary>Play the items in random order.</summary>
        public bool Random { get; set; }

        public List<PlaylistItem> PlayListItems { get; } = new();

        /// <summary>
        /// Recomputed on every read by summing each item's Duration from zero, so an empty playlist
        /// gives TimeSpan.Zero.
        /// </summary>
        public TimeSpan TotalDuration => PlayListItems.Aggregate(TimeSpan.Zero, (sum, i) => sum + i.Duration);

        public event PropertyChangedEventHandler? PropertyChanged;

        public void SaveToXml(XmlDocument document, XmlElement node)
        {
            // Invariant culture keeps the number format independent of the machine, which is what
            // the invariant int.Parse in LoadFromXml expects.
            node.SetAttribute("id", ID.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("header", Header);
            node.SetAttribute("random", Random ? "1" : "0");
            foreach (var item in PlayListItems)
            {
                var e = document.CreateElement("item");
                // An item without a composition is written with ID -1.
                e.SetAttribute("mediaItem", (item.MediaItem?.ID ?? -1).ToString(CultureInfo.InvariantCulture));
                e.SetAttribute("repetitions", item.RepetitionCount.ToString(CultureInfo.InvariantCulture));
                // Raw ticks round-trip the times exactly.
                e.SetAttribute("timeStart", item.TimeStart.Ticks.ToString(CultureInfo.InvariantCulture));
                e.SetAttribute("timeEnd", item.TimeEnd.Ticks.ToString(CultureInfo.InvariantCulture));
                node.AppendChild(e);
            }
        }

        /// <summary>Reads a playlist; items whose composition is no longer in the library are dropped.</summary>
        public void LoadFromXml(XmlElement node, Func<int, IMediaItemComposition?> findMediaItem)
        {
            // int.Parse throws when the id attribute is missing, because GetAttribute then returns
            // an empty string.
            ID = int.Parse(node.GetAttribute("id"), CultureInfo.InvariantCulture);
            Header = node.GetAttribute("header");
            // Only the exact text "1" turns Random on; a missing attribute reads as false.
            Random = node.GetAttribute("random") == "1";
            // Clearing first makes the file's items replace the current ones instead of being
            // appended.
            PlayListItems.Clear();
            foreach (XmlElement e in node.SelectNodes("item")!)
            {
                // When the lookup returns null the item is skipped, so the loaded list can be
                // shorter than the file's.
                if (findMediaItem(int.Parse(e.GetAttribute("mediaItem"), CultureInfo.InvariantCulture)) is not { } media)
                    continue;
                PlayListItems.Add(new PlaylistItem(media)
                {
                    RepetitionCount = int.Parse(e.GetAttribute("repetitions"), CultureInfo.InvariantCulture),
                    TimeStart = TimeSpan.FromTicks(long.Parse(e.GetAttribute("timeStart"), CultureInfo.InvariantCulture)),
                    TimeEnd = TimeSpan.FromTicks(long.Parse(e.GetAttribute("timeEnd"), CultureInfo.InvariantCulture)),
                });
            }
        }
    }

    /// <summary>One entry of a playlist: a composition, the part of it that plays, and how often.</summary>
    public class PlaylistItem
    {
        public PlaylistItem(IMediaItemComposition mediaItem)
        {
            MediaItem = mediaItem;
            // The default end is mediaItem.TimeWorld.World, or zero when either is null, so a new
            // item starts out covering the span from zero to that value.
            TimeEnd = mediaItem?.TimeWorld?.World ?? TimeSpan.Zero;
        }

        public IMediaItemComposition MediaItem { get; }

        public int RepetitionCount { get; set; } = 1;

        public TimeSpan TimeStart { get; set; }

        public TimeSpan TimeEnd { get; set; }

        /// <summary>
        /// Example: start 10 s, end 40 s and 3 repetitions give 90 s; a negative repetition count
        /// is clamped to 0 and gives zero.
        /// </summary>
        public TimeSpan Duration => (TimeEnd - TimeStart) * Math.Max(0, RepetitionCount);
    }
}
