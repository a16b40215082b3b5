/*
 * Builds a layer effect from one parsed ISF shader of the effect library. The constructor turns
 * each shader input into a parameter of the matching kind in the PropertyManager, taking its range
 * and default from the input's lists, or into a gradient parameter through AddGradient. Its
 * TypeKey carries the library id, so EffectFactory.CreateByKey can find the effect again in
 * EffectLibraryHeadless.
 */
using System.Globalization;
using ISFLibrary;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Effects
{
    /// <summary>
    /// A layer effect of the ISF effect library: one parameter per input of its shader (numbers, switches,
    /// lists, colours, points, gradients). The shader itself runs in the engine.
    /// </summary>
    public class IsfEffect : Effect2D
    {
        /// <summary>
        /// EffectFactory.CreateByKey checks for this prefix and parses the rest of the key as a
        /// Guid.
        /// </summary>
        public const string KeyPrefix = "isf:";

        public IsfEffect(LibraryEffectInfo info, ISFAttributes attributes)
        {
            Info = info;
            Header = info.LocalizedTitle;
            // When attributes is null the effect gets no parameters beyond the opacity and
            // transform of Effect2D.
            foreach (var input in attributes?.INPUTS ?? Array.Empty<ISFInput>())
                AddInput(input);
        }

        public LibraryEffectInfo Info { get; }

        /// <summary>
        /// The "D" format writes the Guid with hyphens, and Guid.TryParse in the factory reads it
        /// back.
        /// </summary>
        public override string TypeKey => KeyPrefix + Info.Guid.ToString("D");

        private void AddInput(ISFInput input)
        {
            // NAME becomes the parameter key, so an input without one is skipped.
            if (string.IsNullOrEmpty(input.NAME))
                return;
            string name = string.IsNullOrWhiteSpace(input.LABEL) ? input.NAME : IsfLocalization.Localize(input.LABEL);
            // An input of any type not listed below adds no parameter.
            switch (input.TYPE)
            {
                case "float":
                    var d = PropertyManager.Add(new DoublePropertyValue(name, input.NAME)
                    {
                        Minimum = Number(input.MIN, 0, 0d),
                        Maximum = Number(input.MAX, 0, 1d),
                    });
                    // The default falls back to the minimum; for example, MIN "-1" with no DEFAULT
                    // gives -1.
                    d.NormalValue = Number(input.DEFAULT, 0, d.Minimum);
                    break;
                case "bool":
                    // The value is true when the first default parses as a non-zero number or
                    // equals "true" in any case.
                    PropertyManager.Add(new BoolPropertyValue(name, input.NAME, null!)).NormalValue = Number(input.DEFAULT, 0, 0) != 0
                        || string.Equals(input.DEFAULT?.FirstOrDefault(), "true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "int":
                case "long":
                case "mask":
                case "flags":
                    // The cast truncates toward zero, so a default of 2.7 becomes 2.
                    PropertyManager.Add(new IntPropertyValue(name, input.NAME)).NormalValue = (int)Number(input.DEFAULT, 0, 0);
                    break;
                case "color":
                    // Each of the first three defaults falls back to 1 when missing, so an input
                    // without a default starts as (1, 1, 1) with the fourth component 0.
                    PropertyManager.Add(new ColorPropertyValue(name, input.NAME, null!)).NormalValue = new Vector4(
                        (float)Number(input.DEFAULT, 0, 1), (float)Number(input.DEFAULT, 1, 1), (float)Number(input.DEFAULT, 2, 1), 0f);
                    break;
                case "point2D":
                    PropertyManager.Add(new Vector2dPropertyValue(name, input.NAME, null))
                        .NormalValue = new Vector2d(Number(input.DEFAULT, 0, 0), Number(input.DEFAULT, 1, 0));
                    break;
                case "gradient":
                    // The initial stops always come from the first preset, whatever the input's
                    // default is.
                    AddGradient(name, input.NAME, EffectLibraryHeadless.GradientPresetStops(0));
                    break;
            }
        }

        /// <summary>
        /// A missing entry or text that does not parse as an invariant-culture number gives the
        /// fallback.
        /// </summary>
        private static double Number(IReadOnlyList<string>? values, int index, double fallback)
            => values != null && values.Count > index
               && double.TryParse(values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private static double Number(IReadOnlyList<double>? values, int index, double fallback)
            => values != null && values.Count > index ? values[index] : fallback;
    }
}
