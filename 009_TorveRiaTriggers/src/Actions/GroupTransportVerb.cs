namespace TorveRia.Triggers.Actions;

/// <summary>Force transport action (GE.3/GE.5). Group-level: the executor does not look at the target type (KV-v2.1o).</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum GroupTransportVerb
{
    Play = 0,
    Pause = 1,
    Stop = 2,
    TogglePlay = 3,
    /// <summary>
    /// PlayWhileOn is stored as 4; keep the numbers stable, since saved actions may hold them.
    /// </summary>
    PlayWhileOn = 4
}
