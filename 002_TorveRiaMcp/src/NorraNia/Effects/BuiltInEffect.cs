/*
 * A built-in 2D effect whose type key and header come from its effect code. The constructor adds
 * the property values the panel shows for that code, with their ranges and default values. Codes
 * without a case get no properties. Colour properties go through one helper, so every colour
 * property has the same name and key.
 */
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Effects
{
    /// <summary>
    /// A built-in 2D effect of the engine with the parameters its property panel shows.
    /// </summary>
    public class BuiltInEffect : Effect2D
    {
        public BuiltInEffect(EffectCodes code)
        {
            Code = code;
            Header = code.ToString();
            switch (code)
            {
                case EffectCodes.Mirror:
                    PropertyManager.Add(new BoolPropertyValue("Mirror X", "mirrorX", null!));
                    PropertyManager.Add(new BoolPropertyValue("Mirror Y", "mirrorY", null!));
                    break;
                case EffectCodes.Color:
                    // The colour default is a Vector4 of (1, 1, 1, 0); Text, Strobe and
                    // Oscilloscope use the same default.
                    AddColor(new Vector4(1, 1, 1, 0));
                    break;
                case EffectCodes.Gradient:
                    // The gradient's stops come from preset 0 of the headless effect library.
                    AddGradient("Gradient", "gradient", EffectLibraryHeadless.GradientPresetStops(0));
                    PropertyManager.Add(new DoublePropertyValue("Angle", "angle") { Minimum = -360, Maximum = 360 });
                    // Gradient speed ranges from -10 to 10, while Noise uses the same "speed" key
                    // with a range of 0 to 10.
                    PropertyManager.Add(new DoublePropertyValue("Speed", "speed") { Minimum = -10, Maximum = 10 });
                    break;
                case EffectCodes.Text:
                    PropertyManager.Add(new PropertyValue<string>("Text", "text", null!) { NormalValue = "Text" });
                    AddColor(new Vector4(1, 1, 1, 0));
                    // Add returns the value it added, so NormalValue can be set in the same
                    // statement; the font size defaults to 24 within 1 to 1000.
                    PropertyManager.Add(new DoublePropertyValue("Font size", "fontSize") { Minimum = 1, Maximum = 1000 }).NormalValue = 24;
                    break;
                case EffectCodes.Strobe:
                    AddColor(new Vector4(1, 1, 1, 0));
                    PropertyManager.Add(new DoublePropertyValue("Frequency", "frequency") { Minimum = 0, Maximum = 50 }).NormalValue = 5;
                    break;
                case EffectCodes.Noise:
                    PropertyManager.Add(new DoublePropertyValue("Scale", "scale") { Minimum = 0, Maximum = 100 }).NormalValue = 10;
                    PropertyManager.Add(new DoublePropertyValue("Speed", "speed") { Minimum = 0, Maximum = 10 }).NormalValue = 1;
                    break;
                case EffectCodes.Oscilloscope:
                    AddColor(new Vector4(1, 1, 1, 0));
                    PropertyManager.Add(new DoublePropertyValue("Amplitude", "amplitude") { Minimum = 0, Maximum = 1 }).NormalValue = 0.5;
                    PropertyManager.Add(new DoublePropertyValue("Frequency", "frequency") { Minimum = 0, Maximum = 50 }).NormalValue = 1;
                    break;
            }
        }

        public EffectCodes Code { get; }

        public override string TypeKey => Code.ToString();

        /// <summary>
        /// Every colour property is named "Color" with the key "color", and only its default value
        /// differs.
        /// </summary>
        private void AddColor(Vector4 color)
            => PropertyManager.Add(new ColorPropertyValue("Color", "color", null!)).NormalValue = color;
    }
}
