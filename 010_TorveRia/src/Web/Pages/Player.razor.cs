/*
 * Drives a Blazor page that lists compositions from an HTTP API, tracks the current composition
 * with its duration and elapsed time, and shows a live JPEG preview pushed over a SignalR stream.
 * Initialization loads settings, the composition list and the current composition in that order.
 * It then opens the hub connection, starts a background stream reader and finally starts a
 * one-second polling loop. Each poll refreshes the current composition and, when settings enabled
 * it, the frame rate. Disposal sets a flag that initialization checks between steps, then stops
 * the timer, cancels and awaits the stream reader, and stops the hub.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorveRia.Web.Pages
{
    public partial class Player : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private HttpClient Http { get; set; } = default!;
        [Inject]
        private NavigationManager Nav { get; set; } = default!;
        [Inject]
        private IHttpContextAccessor Accessor { get; set; } = default!;
        [Inject]
        private IStringLocalizer<Player> L { get; set; } = default!;

        /// <summary>
        /// The lower-case names match the API's JSON; duration and elapsed are seconds, and fall
        /// back to 0 when the JSON omits them.
        /// </summary>
        private record CompositionDto(int id, string header, double duration = 0, double elapsed = 0);
        private List<CompositionDto>? compositions;
        /// <summary>
        /// Stays null until the server reports a current composition or Play succeeds.
        /// </summary>
        private int? currentCompositionId;
        private TimeSpan duration = TimeSpan.Zero;
        private TimeSpan elapsed = TimeSpan.Zero;
        private const string Placeholder = "data:image/svg+xml;base64,PHN2ZyB4bWxucz0naHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmcnIHdpZHRoPScyNTYnIGhlaWdodD0nMjU2Jz48cmVjdCB3aWR0aD0nMjU2JyBoZWlnaHQ9JzI1NicgZmlsbD0nI2NjYycvPjx0ZXh0IHg9JzUwJScgeT0nNTAlJyBkb21pbmFudC1iYXNlbGluZT0nbWlkZGxlJyB0ZXh0LWFuY2hvcj0nbWlkZGxlJyBmb250LXNpemU9JzIwJyBmaWxsPScjMzMzJz5Mb2FkaW5nIFByZXZpZXc8L3RleHQ+PC9zdmc+";
        private PeriodicTimer? timer;
        private HubConnection? _hub;
        private CancellationTokenSource? _previewCts;
        private Task? _previewTask;
        private string? previewSrc;
        /// <summary>
        /// Initialization checks this after its awaits, so a page disposed mid-initialization does
        /// not go on to create the stream task or timer.
        /// </summary>
        private bool _disposed;

        private bool showFps;
        private int fps;

        private record SettingsDto(bool ShowFPS);
        private record FpsDto(int Fps);

        protected override async Task OnInitializedAsync()
        {
            await LoadSettings();
            await LoadCompositions();
            await LoadCurrentComposition();
            // The component may have been disposed while the loads were awaited; returning here
            // means no hub is ever built.
            if (_disposed)
                return;

            // The hub client opens its own connection from the server, so the incoming request's
            // Cookie header is copied into its options to send the same cookies; a missing
            // HttpContext or empty header adds nothing.
            var cookie = Accessor.HttpContext?.Request.Headers["Cookie"].ToString();
            _hub = new HubConnectionBuilder()
                .WithUrl(Nav.ToAbsoluteUri("/previewHub"), opts =>
                {
                    if (!string.IsNullOrEmpty(cookie))
                    {
                        opts.Headers.Add("Cookie", cookie);
                    }
                })
                .WithAutomaticReconnect()
                .Build();

            try
            {
                await _hub.StartAsync();
                // If disposal ran during StartAsync, DisposeAsync has already passed the point
                // where it cancels a stream, so none is started.
                if (_disposed)
                    return;
                _previewCts = new CancellationTokenSource();
                // Task.Run lets OnInitializedAsync finish while frames keep arriving; each base64
                // JPEG is wrapped in a data URI, and InvokeAsync is needed because the loop runs
                // off the renderer's context.
                _previewTask = Task.Run(async () =>
                {
                    try
                    {
                        await foreach (var img in _hub
                            .StreamAsync<string>("StreamPreview")
                            .WithCancellation(_previewCts.Token))
                        {
                            previewSrc = $"data:image/jpeg;base64,{img}";
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Cancellation from DisposeAsync ends the loop quietly; any other stream
                        // failure is only logged, and previewSrc keeps its last frame.
                        Console.Error.WriteLine(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed hub start is logged and initialization goes on, so the page still polls
                // without a preview.
                Console.Error.WriteLine(ex);
            }

            if (_disposed)
                return;
            timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            // Not awaited; the loop ends when DisposeAsync disposes the timer, which makes
            // WaitForNextTickAsync return false.
            _ = UpdateLoop();
        }

        private async Task UpdateLoop()
        {
            while (timer is not null && await timer.WaitForNextTickAsync())
            {
                // These loads catch their own errors, so one failed poll does not end the loop.
                await LoadCurrentComposition();
                if (showFps)
                    await LoadFps();
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task LoadCompositions()
        {
            try
            {
                // A null body or an error leaves an empty list rather than null.
                compositions = await Http.GetFromJsonAsync<List<CompositionDto>>("api/compositions") ?? new();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                compositions = new();
            }
        }

        private async Task LoadCurrentComposition()
        {
            try
            {
                var data = await Http.GetFromJsonAsync<CompositionDto>("api/compositions/current");
                if (data is not null)
                {
                    currentCompositionId = data.id;
                    // For example, a duration of 185.5 becomes 00:03:05.5.
                    duration = TimeSpan.FromSeconds(data.duration);
                    elapsed = TimeSpan.FromSeconds(data.elapsed);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        private async Task LoadSettings()
        {
            try
            {
                var data = await Http.GetFromJsonAsync<SettingsDto>("api/settings");
                // Missing or failed settings turn the FPS display off, so the poll loop never
                // queries the frame rate.
                showFps = data?.ShowFPS ?? false;
            }
            catch
            {
                showFps = false;
            }
        }

        private async Task LoadFps()
        {
            try
            {
                // Errors are swallowed and fps keeps its previous value.
                var data = await Http.GetFromJsonAsync<FpsDto>("api/system/fps");
                if (data is not null)
                    fps = data.Fps;
            }
            catch
            {
            }
        }

        private async Task Play(int id)
        {
            try
            {
                // Only an exception skips the local update; a response with any status code still
                // marks id as current until the next poll replaces it.
                await Http.PostAsync($"api/compositions/play/{id}", new StringContent(string.Empty));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return;
            }
            currentCompositionId = id;
        }

        public async ValueTask DisposeAsync()
        {
            // Set before any await so initialization resuming afterwards sees it.
            _disposed = true;
            timer?.Dispose();
            if (_previewCts is not null)
            {
                _previewCts.Cancel();
                _previewCts.Dispose();
                _previewCts = null;
            }
            if (_previewTask is not null)
            {
                try
                {
                    // Awaited so the reader has left its loop before the hub it reads from is
                    // stopped.
                    await _previewTask;
                }
                catch
                {
                }
                _previewTask = null;
            }
            if (_hub is not null)
            {
                try
                {
                    // Stop errors are ignored so the hub is still disposed.
                    await _hub.StopAsync();
                }
                catch
                {
                }
                await _hub.DisposeAsync();
            }
        }
    }
}
