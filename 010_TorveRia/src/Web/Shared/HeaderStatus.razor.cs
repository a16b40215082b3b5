/*
 * Fetches current composition progress and a diagnostics summary over HTTP, turning any failed or
 * empty fetch into null, and formats elapsed time and percent complete for display.
 */
using System.Net.Http.Json;
using System.Text.Json;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace TorveRia.Web.Shared
{
    // The two lightweight feeds driving the header status component's polling.
    public static class HeaderStatus
    {
        public sealed class LiveDto
        {
            public int Id { get; set; }
            public double Duration { get; set; }
            public double Elapsed { get; set; }
            public string Header { get; set; } = string.Empty;
        }

        public sealed class DiagnosticsDto
        {
            public int ProblemCount { get; set; }
            public int OfflineCount { get; set; }
            public int Total { get; set; }
            public long Stamp { get; set; }
        }

        public static async System.Threading.Tasks.Task<LiveDto?> LoadLiveAsync(
            System.Net.Http.HttpClient http)
        {
            try
            {
                LiveDto? l = await http.GetFromJsonAsync<LiveDto>(
                    "api/compositions/current");
                // A missing body or an Id of zero or less both mean no composition is playing.
                return l != null && l.Id > 0 ? l : null;
            }
            catch
            {
                // Any request or JSON failure yields null, so a polling caller sees no data
                // instead of an exception.
                return null;
            }
        }

        public static async System.Threading.Tasks.Task<DiagnosticsDto?> LoadDiagnosticsAsync(
            System.Net.Http.HttpClient http)
        {
            try
            {
                return await http.GetFromJsonAsync<DiagnosticsDto>(
                    "api/diagnostics/summary");
            }
            catch
            {
                return null;
            }
        }

        public static string Hms(double seconds)
        {
            // Negative input clamps to zero; hours come from TotalHours, so 90061 seconds prints
            // 25:01:01 rather than wrapping at a day.
            var t = TimeSpan.FromSeconds(seconds < 0 ? 0 : seconds);
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }

        /// <summary>
        /// Elapsed 45 of Duration 180 gives 25; elapsed past the duration clamps to 100, and a null
        /// live or a zero duration gives 0 instead of dividing by it.
        /// </summary>
        public static int Percent(LiveDto? live)
            => live == null || live.Duration <= 0
                ? 0
                : (int)Math.Round(Math.Clamp(live.Elapsed / live.Duration * 100.0, 0, 100));
    }
}
