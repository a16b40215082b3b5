/*
 * Streams a live preview of the first media item to an authenticated WebSocket client as
 * Base64-encoded PNG text frames. HandleAsync accepts the socket, then loops until the request is
 * aborted, the host is stopping or the socket leaves the Open state. Each pass encodes the current
 * bitmap through the UI service, sends it, and waits 50 ms, so the real rate is at most 20 frames
 * per second.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Hosting;
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Http;
using Prism.Ioc;

namespace TorveRia.Web
{
    public class PreviewWebSocketHandler
    {
        private readonly IMediaPlayer _mediaPlayer;
        private readonly IHostApplicationLifetime _appLifetime;

        public PreviewWebSocketHandler(IMediaPlayer mediaPlayer, IHostApplicationLifetime appLifetime)
        {
            _mediaPlayer = mediaPlayer;
            _appLifetime = appLifetime;
        }

        public async Task HandleAsync(HttpContext context)
        {
            // Request type is checked before authentication, so a plain HTTP call gets 400 even
            // when unauthenticated.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            if (context.User?.Identity?.IsAuthenticated != true)
            {
                context.Response.StatusCode = 401;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();

            // Either a client disconnect or host shutdown cancels the loop, the pending send and
            // the delay; cancelling during the delay throws OperationCanceledException out of this
            // method.
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                context.RequestAborted,
                _appLifetime.ApplicationStopping
            );
            var token = tokenSource.Token;

            var uiService = ContainerLocator.Current.Resolve<IUIService>();

            while (!token.IsCancellationRequested &&
                   socket.State == WebSocketState.Open)
            {
                // grab the current WriteableBitmap
                var firstItem = _mediaPlayer.GetFirstMediaItem() as IMediaItemComposition;
                // If the first item is not a composition, the cast yields null and this pass sends
                // nothing but still waits.
                var bmpPreview = ((IPreview)firstItem)?.ImageData;

                if (bmpPreview != null)
                {
                    // Any failure while encoding or sending, including a cancelled send, is
                    // ignored and the loop re-checks the token and socket state.
                    try
                    {
                        // marshal PNG-encoding onto the UI thread
                        byte[] pngBytes = null;
                        // pngBytes is set inside the closure; if it stays null, nothing is sent.
                        uiService.InvokeIfNeeded(() =>
                        {
                            if (bmpPreview == null) return;
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bmpPreview));
                            using var ms = new MemoryStream();
                            encoder.Save(ms);
                            pngBytes = ms.ToArray();
                        });

                        if (pngBytes != null)
                        {
                            // Base64 encode the bytes
                            string base64 = Convert.ToBase64String(pngBytes);
                            // Base64 output is ASCII, so each character becomes one byte; for
                            // example, 3 PNG bytes become 4 characters and 4 bytes.
                            var bytes = System.Text.Encoding.UTF8.GetBytes(base64);

                            // send them off as a text frame
                            await socket.SendAsync(
                                new ArraySegment<byte>(bytes),
                                WebSocketMessageType.Text,
                                true,
                                token
                            );
                        }
                    }
                    catch
                    {
                        // swallow transient errors
                    }
                }

                // maintain ~20 FPS
                await Task.Delay(50, token);
            }
        }
    }
}
