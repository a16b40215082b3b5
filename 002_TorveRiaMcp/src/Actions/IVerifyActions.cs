using System.Threading.Tasks;

namespace TorveRia.Mcp.Actions
{
    public interface IVerifyActions
    {
        object VerifyMapping();

        /// <summary>
        /// MaxSide limits the longer image side; null keeps the default.
        /// </summary>
        Task<ScreenshotResult> ScreenshotAsync(string view, string label, int? maxSide);

        /// <summary>
        /// Returns traffic counters, the last payload and runtime errors of the Art-Net output.
        /// </summary>
        object ArtNetStatus();
    }
}
