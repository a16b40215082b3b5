/*
 * Signature for handlers told which media item became the new one.
 */
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.Events;

public delegate void MediaItemChangedEventHandler(object? sender, IMediaItem newMediaItem);
