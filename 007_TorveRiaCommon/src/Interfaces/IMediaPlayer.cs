/*
 * Media player contract. PlayMedia plays a fade item from a play source at a start time, and
 * PlayBlackout and StopPlay accept an optional fade. DefaultFadeMediaItem wraps a composition in a
 * fade item. The player also exposes a blackout composition, default fades, header and status
 * text, preview images, MediaItemChanged, resize and clear.
 */
using System;
using TorveRia.Common.Enums;
using TorveRia.Common.Events;

namespace TorveRia.Common.Interfaces
{
    public interface IMediaPlayer : IDisposable
    {
        public IMediaItemComposition BlackoutMediaItem { get; }
        event MediaItemChangedEventHandler MediaItemChanged;

        void Stop();

        public void Join();

        IFade DefaultFadePlaylist { get; }

        IFade DefaultFade { get; }


        public IFadeItem DefaultFadeMediaItem(IMediaItemComposition mediaItemComposition);

        public string PlaylistHeader { get; }
        public string Status { get; }

        public string CompositionHeader { get; }

        public bool IsBlackout { get; }

        public IPreviewImage PreviewImage { get; }

        /// <summary>The latest preview frame as an encoded image for the web preview; null when there is none.</summary>
        public byte[]? PreviewImageBytes { get; }

        public void PlayBlackout(PlaySource playlistManager, IFade? fade = null);

        public void PlayMedia(IFadeItem item, PlaySource playSource, DateTime startDateTime);

        void RenderFixturesEffect();

        void Clear();

        /// <summary>
        /// The result is nullable, so there may be no first media item to return.
        /// </summary>
        IMediaItem? GetFirstMediaItem();

        void Resize(System.Drawing.Size size, ResampleMode automatic);

        void StopPlay(PlaySource playlistManager, IFade? fade = null);
    }
}
