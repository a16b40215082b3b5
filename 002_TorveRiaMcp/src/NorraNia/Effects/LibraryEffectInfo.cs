namespace NorraNia.Effects
{
    /// <summary>One ISF effect of the effect library: its id, names, categories and whether it compiled.</summary>
    public sealed class LibraryEffectInfo
    {
        public Guid Guid { get; init; }

        /// <summary>The class name (the shader file's name).</summary>
        public string Title { get; init; } = string.Empty;

        public string LocalizedTitle { get; init; } = string.Empty;

        public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

        /// <summary>False when the shader did not parse on this PC; such an effect cannot be added.</summary>
        public bool Usable { get; init; }

        public string FilePath { get; init; } = string.Empty;
    }
}
