/*
 * Authorized SignalR hub that streams the media player's current preview image to a client as
 * base64 strings, checking about every 50 ms until the client cancels the stream.
 */
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[Authorize]
public sealed class PreviewHub : Hub
{
    private readonly IMediaPlayer _mediaPlayer;

    public PreviewHub(IMediaPlayer mediaPlayer)
    {
        _mediaPlayer = mediaPlayer;
    }

    public override Task OnConnectedAsync() => base.OnConnectedAsync();

    public async IAsyncEnumerable<string> StreamPreview(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));

        while (await timer.WaitForNextTickAsync(ct))
        {
            var data = _mediaPlayer.PreviewImageBytes;
            // A tick with no image sends nothing; every other tick sends the whole frame again,
            // even if it has not changed.
            if (data is null) continue;

            yield return Convert.ToBase64String(data);
        }
    }
}
