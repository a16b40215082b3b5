/*
 * Startable server with its running state, port, access token and start time, a RunningChanged
 * event, token rotation and a JSON config snippet.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface IMcpServerService
    {
        bool IsRunning { get; }
        int Port { get; }
        string Token { get; }
        DateTime? StartTime { get; }
        event EventHandler RunningChanged;
        void Start();
        void Stop();
        void RotateToken();
        string GetJsonConfigSnippet();
    }
}
