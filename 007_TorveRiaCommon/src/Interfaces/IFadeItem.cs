/*
 * Disposable playable wrapper around a media composition: it plays from a start time, fades out,
 * stops, renders and joins, and exposes a mix value.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface IFadeItem : IDisposable
    {
        void Play(DateTime starDateTime);
        void FadeOut();

        void StopMoved();

        void Stop();

        IMediaItemComposition MediaItem { get; set; }

        double MixValue { get; }

        void Render();

        void Join();
    }
}
