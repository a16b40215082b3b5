namespace TorveRia.Common.Interfaces.Graphics
{
    /// <summary>
    /// Stages reported while fixture lighting is baked.
    /// </summary>
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum FixtureLightBakeStep
    {
        Progress,
        Waiting,
        Done,
        Failed
    }
}
