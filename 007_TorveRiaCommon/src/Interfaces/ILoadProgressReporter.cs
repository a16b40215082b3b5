/*
 * Progress sink for long loads. It holds upper and lower status lines, detail and sub-detail text
 * and an integer progress value. It offers start, stop and wait, token-based cancellation, a
 * switch to disable cancelling, and a cleanup display.
 */
using System.Threading;

namespace TorveRia.Common.Interfaces
{
    public interface ILoadProgressReporter
    {
        public string StatusDown { get; set; }
        public string StatusUP { get; set; }
        public string Detail { get; set; }
        public string SubStatus { get; set; }
        public string SubDetail { get; set; }
        public int Progress { get; set; }
        public void Start();
        public void Stop();
        public void Wait();
        public CancellationToken Token { get; }
        public bool IsCancellationRequested { get; }
        public void ThrowIfCancellationRequested();
        public void DisableCancel();
        void ShowCleanup(string title, string status);
    }
}
