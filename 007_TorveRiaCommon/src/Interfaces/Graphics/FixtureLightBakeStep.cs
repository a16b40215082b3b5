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
        Failed,
        /// <summary>The baker cannot run on this device (its pipeline could not be built).</summary>
        Unavailable,
        /// <summary>The bake needs textures that are not loaded yet.</summary>
        MissingTextures,
        /// <summary>The step needs a rendered frame before it can go on.</summary>
        NeedFrame,

        // Names the bakers use for the steps above.
        Wait = Waiting,
        Advance = Progress,
        Complete = Done,
        Error = Failed
    }
}
