using NorraNia.Effects;

namespace NorraNia.Factories
{
    public interface IEffectFactory
    {
        /// <summary>A new built-in effect of this code.</summary>
        Effect CreateByType(EffectCodes code);
    }
}
