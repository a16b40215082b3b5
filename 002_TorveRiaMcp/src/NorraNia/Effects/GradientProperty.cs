/*
 * Holds one gradient parameter of an effect as colour stops and reads and writes them as "stop"
 * child elements of the node it is given. Effect.AddGradient registers each instance both in the
 * effect's Gradients list and in its PropertyManager, so the manager's copy, save and load also
 * cover it. Assigning Stops, including through CopyTo and LoadFromXml, re-sorts the stops by
 * position and raises PropertyChanged.
 */
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace NorraNia.Effects
{
    /// <summary>
    /// A gradient parameter: colour stops at positions 0..1. The property panel edits it as stops, not as a
    /// single value, so it is an entry of the effect's parameters but no settable leaf.
    /// </summary>
    public class GradientProperty : IPropertyEntry
    {
        private List<(double Pos, LSColor Color)> _stops;

        public GradientProperty(string name, string key, IReadOnlyList<(double Pos, LSColor Color)> stops)
        {
            Header = name;
            Key = key;
            // ToList builds a new list, so later changes to the caller's list do not reach this
            // parameter.
            _stops = stops.ToList();
        }

        public string Header { get; set; }

        public string Key { get; set; }

        public IReadOnlyList<(double Pos, LSColor Color)> Stops
        {
            get => _stops;
            set
            {
                // OrderBy is a stable sort, so stops given as 0.7 then 0.2 end up as 0.2 then 0.7,
                // and stops at equal positions keep their given order.
                _stops = value.OrderBy(s => s.Pos).ToList();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Stops)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void CopyTo(IPropertyEntry tgt)
        {
            // Assigns through the setter, so the target re-sorts and raises its own change event;
            // a target that is not a gradient is left untouched.
            if (tgt is GradientProperty g)
                g.Stops = Stops;
        }

        public void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options = null)
        {
            var e = (XmlElement)node;
            e.SetAttribute("key", Key);
            e.SetAttribute("name", Header);
            foreach (var (pos, color) in _stops)
            {
                var s = document.CreateElement("stop");
                // The "R" format with the invariant culture writes a double that parses back to
                // the same value.
                s.SetAttribute("pos", pos.ToString("R", CultureInfo.InvariantCulture));
                s.SetAttribute("color", color.Hex);
                e.AppendChild(s);
            }
        }

        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            var stops = new List<(double, LSColor)>();
            foreach (XmlElement s in node.SelectNodes("stop")!)
            {
                var hex = s.GetAttribute("color").TrimStart('#');
                // A stop with a colour that is not six hex digits is skipped; a missing or
                // unreadable "pos" makes double.Parse throw.
                if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                    continue;
                stops.Add((double.Parse(s.GetAttribute("pos"), CultureInfo.InvariantCulture),
                    LSColor.FromBytes((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)));
            }
            // With fewer than two readable stops the stops the parameter already has are kept.
            if (stops.Count >= 2)
                Stops = stops;
        }

        public void Dispose() { }
    }
}
