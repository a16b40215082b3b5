// Stand-in for the remote-support hub server (see SupportHubHost): runs it on 127.0.0.1 until Ctrl+C.
// Default address http://127.0.0.1:5380 (HubClient's default); another with --urls http://127.0.0.1:PORT.
await SupportHub.SupportHubHost.RunAsync(args);
