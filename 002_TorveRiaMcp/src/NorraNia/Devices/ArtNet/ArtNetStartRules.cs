using TorveRia.Common.Enums;

namespace NorraNia.Devices.ArtNet
{
    /// <summary>Why the Art-Net output may not start on this PC.</summary>
    public enum ArtNetStartBlock
    {
        None,
        SecondInstance,
        MasterRole,
        RedundancyStandby,
    }

    /// <summary>
    /// The rule that keeps the Art-Net output off. The host sets the current block (a second running copy,
    /// the LS Link master role, a redundancy standby); None when nothing blocks the start.
    /// </summary>
    public static class ArtNetStartRules
    {
        private static Func<ArtNetStartBlock> _source = () => ArtNetStartBlock.None;

        /// <summary>The host hands in how the current block is read.</summary>
        public static void SetSource(Func<ArtNetStartBlock> source) => _source = source ?? (() => ArtNetStartBlock.None);

        public static ArtNetStartBlock Current()
        {
            if (LSEngine.Instance is { IsNewInstance: false })
                return ArtNetStartBlock.SecondInstance;
            return _source();
        }
    }
}
