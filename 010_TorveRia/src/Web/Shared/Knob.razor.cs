/*
 * Renders a ring gauge whose filled arc shows where Value sits between Min and Max, with a text
 * readout inside and the raw numbers exposed as data and ARIA attributes. The value maps to a
 * fraction from 0 to 1, which sets both the arc length and the percent text.
 */
using Microsoft.AspNetCore.Authorization;

namespace TorveRia.Web.Shared
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using System;
    using System.Globalization;
    /// <summary>
    /// A readout ring: fill = value across a 270 degree sweep. Range, step,
    /// value and format are exposed as <c>data-</c> attributes.
    /// </summary>
    [Authorize]
    public class Knob : ComponentBase
    {
        [Parameter, EditorRequired] public string Key { get; set; } = string.Empty;
        [Parameter] public double Value { get; set; }
        [Parameter] public double Max { get; set; } = 100;
        [Parameter] public double Min { get; set; }
        [Parameter] public double Step { get; set; } = 1;
        [Parameter] public string Fmt { get; set; } = "pct";
        [Parameter] public string Class { get; set; }
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public string Label { get; set; }
        [Parameter] public string Title { get; set; }

        /// <summary>
        /// A zero range would divide by zero, so Span falls back to 1 when Max equals Min.
        /// </summary>
        private double Span => Max - Min != 0 ? Max - Min : 1;
        /// <summary>
        /// Out-of-range values are clamped, so the arc never overfills or goes negative.
        /// </summary>
        private double Fraction => Math.Clamp((Value - Min) / Span, 0, 1);
        /// <summary>
        /// Both circles use pathLength 100 and the full arc is 75 of 100, which is 270 degrees. For
        /// example, Min 0, Max 200 and Value 50 give Fraction 0.25, Dash "18.75" and the text
        /// "25%".
        /// </summary>
        private string Dash => (Fraction * 75).ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Only Fmt "num" shows the value itself, rounded to two places, so 3.14159 shows "3.14".
        /// Any other Fmt shows the clamped fraction as a whole percent.
        /// </summary>
        private string Text => Fmt == "num"
            ? Math.Round(Value, 2).ToString("0.##", CultureInfo.InvariantCulture)
            : Math.Round(Fraction * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in attributes, whatever the
        /// server culture is.
        /// </summary>
        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", $"ls-knob {Class} {(Disabled ? "off" : null)}");
            __builder.AddAttribute(2, "data-knob", Key);
            __builder.AddAttribute(3, "data-min", Num(Min));
            __builder.AddAttribute(4, "data-max", Num(Max));
            __builder.AddAttribute(5, "data-step", Num(Step));
            __builder.AddAttribute(6, "data-val", Num(Value));
            __builder.AddAttribute(7, "data-fmt", Fmt);
            __builder.AddAttribute(8, "role", "slider");
            // A tabindex of -1 takes a disabled knob out of the keyboard tab order.
            __builder.AddAttribute(9, "tabindex", Disabled ? -1 : 0);
            __builder.AddAttribute(10, "aria-label", Label);
            __builder.AddAttribute(11, "aria-valuemin", Num(Min));
            __builder.AddAttribute(12, "aria-valuemax", Num(Max));
            __builder.AddAttribute(13, "aria-valuenow", Num(Value));
            __builder.AddAttribute(14, "aria-valuetext", Text);
            __builder.AddAttribute(15, "title", Title);
            // Keeps clicks on the knob from reaching click handlers on enclosing elements.
            __builder.AddEventStopPropagationAttribute(16, "onclick", true);
            __builder.OpenElement(17, "svg");
            __builder.AddAttribute(18, "viewBox", "0 0 44 44");
            __builder.AddAttribute(19, "aria-hidden", "true");
            __builder.AddMarkupContent(20, "<circle class=\"k-bg\" cx=\"22\" cy=\"22\" r=\"18\" pathLength=\"100\" stroke-dasharray=\"75 100\" transform=\"rotate(135 22 22)\"></circle>\r\n        ");
            __builder.OpenElement(21, "circle");
            __builder.AddAttribute(22, "class", "k-fill");
            __builder.AddAttribute(23, "cx", "22");
            __builder.AddAttribute(24, "cy", "22");
            __builder.AddAttribute(25, "r", "18");
            __builder.AddAttribute(26, "pathLength", "100");
            __builder.AddAttribute(27, "stroke-dasharray", Dash + " 100");
            // Rotating 135 degrees moves the stroke start from three o'clock to the lower left, so
            // the 270 degree arc leaves its gap at the bottom.
            __builder.AddAttribute(28, "transform", "rotate(135 22 22)");
            __builder.CloseElement(); // </circle>
            __builder.CloseElement(); // </svg>
            __builder.AddMarkupContent(29, "\r\n    ");
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "class", "ls-knob-val");
            __builder.AddContent(32, Text);
            __builder.CloseElement(); // </span>
            __builder.CloseElement(); // </div>
        }
    }
}
