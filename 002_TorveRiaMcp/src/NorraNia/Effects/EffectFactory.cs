using NorraNia.Factories;

namespace NorraNia.Effects
{
    /// <summary>
    /// Creates the built-in effects and lists them for the effect catalogue, in the editor's three groups:
    /// transform effects, generators and others.
    /// </summary>
    public class EffectFactory : IEffectFactory
    {
        private static readonly EffectCodes[][] Groups =
        {
            new[] { EffectCodes.Mirror },
            new[] { EffectCodes.Color, EffectCodes.Gradient, EffectCodes.Text, EffectCodes.Strobe, EffectCodes.Noise },
            new[] { EffectCodes.Oscilloscope },
        };

        /// <summary>The catalogue groups (0 transform, 1 generators, 2 others): code → display name.</summary>
        public static List<Dictionary<EffectCodes, string>> EffectNames()
            => Groups.Select(g => g.ToDictionary(c => c, c => c.ToString())).ToList();

        public Effect CreateByType(EffectCodes code) => new BuiltInEffect(code);

        /// <summary>The effect a stored type key names: a built-in code or a library "isf:&lt;guid&gt;"; null when unknown.</summary>
        public static Effect? CreateByKey(string typeKey)
        {
            if (Enum.TryParse<EffectCodes>(typeKey, out var code) && Enum.IsDefined(code))
                return new BuiltInEffect(code);
            if (typeKey.StartsWith(IsfEffect.KeyPrefix, StringComparison.Ordinal)
                && Guid.TryParse(typeKey[IsfEffect.KeyPrefix.Length..], out var guid))
                return EffectLibraryHeadless.CreateLayerEffect(guid);
            return null;
        }
    }
}
