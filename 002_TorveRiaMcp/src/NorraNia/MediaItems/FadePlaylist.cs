using TorveRia.Common.Interfaces;

namespace NorraNia.MediaItems
{
    /// <summary>
    /// A playlist handed to the player: the item that plays is the one the time since TimeStart falls in (the
    /// playlist loops). The cross-fade mix is the renderer's; here an item is fully on while it plays.
    /// </summary>
    public class FadePlaylist : IFadeItem
    {
        private IMediaItemComposition? _current;

        public FadePlaylist(Playlist playlist, Fade fade)
        {
            Playlist = playlist;
            Fade = fade;
        }

        public Playlist Playlist { get; }

        public Fade Fade { get; }

        public DateTime TimeStart { get; set; } = DateTime.Now;

        public double MixValue => 1;

        /// <summary>The composition that plays now.</summary>
        public IMediaItemComposition MediaItem
        {
            get => _current ?? ItemAt(DateTime.Now)?.MediaItem!;
            set => _current = value;
        }

        /// <summary>The entry playing at a moment, or null for an empty playlist.</summary>
        public PlaylistItem? ItemAt(DateTime moment)
        {
            var total = Playlist.TotalDuration;
            if (Playlist.PlayListItems.Count == 0)
                return null;
            if (total <= TimeSpan.Zero)
                return Playlist.PlayListItems[0];
            var t = TimeSpan.FromTicks(Math.Max(0, (moment - TimeStart).Ticks) % total.Ticks);
            foreach (var item in Playlist.PlayListItems)
            {
                if (t < item.Duration)
                    return item;
                t -= item.Duration;
            }
            return Playlist.PlayListItems[^1];
        }

        public void Play(DateTime starDateTime)
        {
            TimeStart = starDateTime;
            _current = null;
            MediaItem?.Play(starDateTime);
        }

        public void Render()
        {
            // Moves on to the entry the clock has reached; the engine draws it.
            var now = ItemAt(DateTime.Now)?.MediaItem;
            var playing = _current ?? MediaItem;
            if (now != null && !ReferenceEquals(now, playing))
            {
                playing?.Stop();
                _current = now;
                now.Play(DateTime.Now);
            }
        }

        public void FadeOut() => Stop();

        public void StopMoved() => MediaItem?.StopMoved();

        public void Stop() => MediaItem?.Stop();

        public void Join() => MediaItem?.Join();

        public void Dispose() { }
    }
}
