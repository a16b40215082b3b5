/*
 * Holds three decimal times in seconds and writes them as invariant-culture attributes of a given
 * element; on load, each value stays as it was when its attribute is missing or unparseable.
 */
using System.Globalization;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace NorraNia.MediaItems
{
    /// <summary>Fade times (seconds) of a transition between media items.</summary>
    public class Fade : IFade
    {
        public decimal FadeIn { get; set; }
        public decimal FadeOut { get; set; }
        public decimal TransitionTime { get; set; }

        /// <summary>
        /// Every member is a decimal value, so the copy shares nothing with the original.
        /// </summary>
        public object Clone() => MemberwiseClone();

        public void SaveToXml(XmlDocument document, XmlNode node)
        {
            var e = (XmlElement)node;
            // Invariant culture writes 1.5 as "1.5" under any locale.
            e.SetAttribute("fadeIn", FadeIn.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("fadeOut", FadeOut.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("transition", TransitionTime.ToString(CultureInfo.InvariantCulture));
        }

        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            var e = (XmlElement)node;
            // Reads with the same invariant culture, so "1.5" comes back as 1.5, and a failed
            // parse keeps the current FadeIn.
            FadeIn = decimal.TryParse(e.GetAttribute("fadeIn"), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : FadeIn;
            FadeOut = decimal.TryParse(e.GetAttribute("fadeOut"), NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : FadeOut;
            TransitionTime = decimal.TryParse(e.GetAttribute("transition"), NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : TransitionTime;
        }
    }
}
