namespace TorveRia.Common.Interfaces.Remote
{
    /// <summary>How much a remote tool may see or take, ranked from least to most.</summary>
    public enum RemoteAccessLevel
    {
        Read,
        ObserveSevere,
        Export
    }

    /// <summary>The outcome a remote session journal line records.</summary>
    public enum RemoteJournalOutcome
    {
        Info,
        Ok,
        Declined,
        Error
    }

    /// <summary>Why sending a support bundle failed.</summary>
    public enum RemoteSendFailure
    {
        None,
        NoLicense,
        HubUnreachable
    }

    /// <summary>The steps of reaching the diagnostics server, in the order they are tried.</summary>
    public enum RemoteLinkStep
    {
        Dns,
        Connect,
        Http,
        Ok
    }
}
