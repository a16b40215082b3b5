/*
 * Tracks one current fade item and a blackout flag, and reports them as status text and headers.
 * PlayMedia, PlayBlackout and StopPlay swap the current item under _gate, then act on the replaced
 * item and raise MediaItemChanged outside the lock, so handlers and media calls never run while it
 * is held. A null current item means either stopped or blackout, told apart by _isBlackout.
 * FadeItem wraps one composition and forwards play, stop and join to it.
 */
using System.Drawing;
using TorveRia.Common.Enums;
using TorveRia.Common.Events;
using TorveRia.Common.Interfaces;
using NorraNia.MediaItems;

namespace TorveRia.Services;

/// <summary>
/// Stand-in for the engine's media player: it keeps what plays (the fade item, its source and
/// start), starts and stops the media items, and reports status and headers. Mixing and the pixel
/// output are the render engine's, which does not run here: no frame is rendered and there is no
/// preview image.
/// </summary>
public sealed class MediaPlayer : IMediaPlayer
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly object _gate = new();
    private IFadeItem? _current;
    private bool _isBlackout;

    public event MediaItemChangedEventHandler? MediaItemChanged;

    public IMediaItemComposition BlackoutMediaItem => null!;

    /// <summary>
    /// Each item made by DefaultFadeMediaItem gets DefaultFade.Clone() rather than DefaultFade
    /// itself.
    /// </summary>
    public IFade DefaultFadePlaylist { get; } = new Fade { FadeIn = 1, FadeOut = 1, TransitionTime = 1 };

    public IFade DefaultFade { get; } = new Fade { FadeIn = 1, FadeOut = 1, TransitionTime = 1 };

    /// <summary>
    /// Written under _gate in the play and stop calls, but read here without it.
    /// </summary>
    public PlaySource? CurrentSource { get; private set; }

    public string PlaylistHeader
    {
        get { lock (_gate) return _current is FadePlaylist playlist ? playlist.Playlist.Header : ""; }
    }

    public string Status
    {
        get
        {
            lock (_gate)
            {
                // Blackout takes precedence over both Playing and Stopped.
                if (_isBlackout) return "Blackout";
                return _current == null ? "Stopped" : "Playing";
            }
        }
    }

    public string CompositionHeader
    {
        get { lock (_gate) return _current?.MediaItem?.Header ?? ""; }
    }

    public bool IsBlackout
    {
        get { lock (_gate) return _isBlackout; }
    }

    public IPreviewImage PreviewImage => null!;

    /// <summary>The current preview as an encoded image; the renderer draws none here.</summary>
    public byte[]? PreviewImageBytes => null;

    public IFadeItem DefaultFadeMediaItem(IMediaItemComposition mediaItemComposition) =>
        new FadeItem(mediaItemComposition, (IFade)DefaultFade.Clone());

    public void PlayMedia(IFadeItem item, PlaySource playSource, DateTime startDateTime)
    {
        IFadeItem? previous;
        lock (_gate)
        {
            // The old item is stopped only after the new one is in place; FadeItem.FadeOut stops
            // its composition at once.
            previous = _current;
            _current = item;
            _isBlackout = false;
            CurrentSource = playSource;
        }
        previous?.FadeOut();
        item.Play(startDateTime);
        Log.Info("Player: {0} plays \"{1}\"", playSource, item.MediaItem?.Header);
        MediaItemChanged?.Invoke(this, item.MediaItem!);
    }

    public void PlayBlackout(PlaySource playlistManager, IFade? fade = null)
    {
        IFadeItem? previous;
        lock (_gate)
        {
            previous = _current;
            _current = null;
            _isBlackout = true;
            CurrentSource = playlistManager;
        }
        previous?.FadeOut();
        Log.Info("Player: blackout ({0})", playlistManager);
        // Handlers get null for blackout, as they do for stop.
        MediaItemChanged?.Invoke(this, null!);
    }

    public void StopPlay(PlaySource playlistManager, IFade? fade = null)
    {
        IFadeItem? previous;
        lock (_gate)
        {
            previous = _current;
            _current = null;
            CurrentSource = null;
        }
        // With nothing current this returns without log or event; _isBlackout is not reset here,
        // so after a blackout Status keeps reading Blackout until PlayMedia or Clear.
        if (previous == null) return;
        previous.Stop();
        Log.Info("Player: stopped ({0})", playlistManager);
        MediaItemChanged?.Invoke(this, null!);
    }

    public void Stop() => StopPlay(PlaySource.MediaLibraryComposition);

    public void Join()
    {
        IFadeItem? current;
        // The item is taken under the lock and waited on outside it, so other threads can still
        // play or stop while this waits.
        lock (_gate) current = _current;
        current?.Join();
    }

    public IMediaItem? GetFirstMediaItem()
    {
        lock (_gate) return _current?.MediaItem;
    }

    public void RenderFixturesEffect() { }

    public void Clear()
    {
        lock (_gate)
        {
            // Resets state without stopping the item or raising MediaItemChanged; Dispose relies
            // on it.
            _current = null;
            _isBlackout = false;
            CurrentSource = null;
        }
    }

    public void Resize(Size size, ResampleMode automatic) { }

    public void Dispose() => Clear();

    /// <summary>One composition played with a fade; the mix itself is the renderer's (always fully on here).</summary>
    public sealed class FadeItem(IMediaItemComposition mediaItem, IFade fade) : IFadeItem
    {
        public IMediaItemComposition MediaItem { get; set; } = mediaItem;

        public IFade Fade { get; } = fade;

        /// <summary>
        /// Fixed at 1, so the item always counts as fully mixed in.
        /// </summary>
        public double MixValue => 1;

        public void Play(DateTime starDateTime) => MediaItem.Play(starDateTime);

        public void FadeOut() => MediaItem.Stop();

        public void StopMoved() => MediaItem.StopMoved();

        public void Stop() => MediaItem.Stop();

        public void Render() { }

        public void Join() => MediaItem.Join();

        public void Dispose() { }
    }
}
