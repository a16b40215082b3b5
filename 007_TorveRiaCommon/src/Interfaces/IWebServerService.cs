/*
 * Startable web server with its running state, a settable port, start time, last error text, a
 * certificate requirement and a StateChanged event.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface IWebServerService
    {
        bool IsRunning { get; }

        int Port { get; set; }

        DateTime? StartTime { get; }

        string? LastError { get; }

        bool CertificateRequired { get; }

        event EventHandler? StateChanged;

        void Start();
        void Stop();
    }
}
