/*
 * Represents one timeline layer: timing, blend mode, tint, matte settings, an optional effect, and
 * the fixture-group masks that come with a 2D effect. The upper properties go through Set and
 * raise PropertyChanged only on a real change, while the layout and UI-state auto-properties raise
 * nothing. SetEffect is the only place Effect and MaskGroups are assigned, so Clone and
 * LoadFromXml call it before they touch masks. XML stores enums as integers and times as ticks.
 * The matte source is saved by effect id and resolved later by the composition.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using NorraNia.Effects;
using NorraNia.Enums;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia.LightStream.MediaItems
{
    /// <summary>
    /// A layer of a composition: an effect on the timeline between TimeStart and TimeEnd, with its blend mode,
    /// tint, track matte and fixture-group masks.
    /// </summary>
    public class TimelineEffectItem : ICompositionElement, ITimelineEffectItem
    {
        private string _header = string.Empty;
        private bool _enable = true;
        private bool _isLocked;
        private bool _isSelected;
        private TimeSpan _timeStart;
        /// <summary>
        /// The same one-minute default as TimeWorld's duration.
        /// </summary>
        private TimeSpan _timeEnd = TimeSpan.FromMinutes(1);
        private BlendModes _blendMode = BlendModes.Normal;
        /// <summary>
        /// Hex colour, and the default has no '#'.
        /// </summary>
        private string _color = "808080";
        private MatteMode _trackMatteMode;
        private Effect2D? _trackMatteSource;

        public TimelineEffectItem()
        {
            // Children are created with this layer as their owner.
            Children = new CompositionElementCollection(this);
        }

        public Effect? Effect { get; private set; }

        /// <summary>Puts an effect on the layer; a 2D effect gets fixture-group masks.</summary>
        public void SetEffect(Effect effect)
        {
            Effect = effect;
            // Any new effect replaces the masks with an empty selection or with null, so earlier
            // choices are lost unless they are copied after this call.
            MaskGroups = effect is Effect2D ? new MaskGroupsSelection() : null;
            // Raised even when the same effect is set again; no event is raised for MaskGroups.
            OnPropertyChanged(nameof(Effect));
        }

        /// <summary>Fixture-group masks of a 2D layer; null for a layer without them.</summary>
        public MaskGroupsSelection? MaskGroups { get; private set; }

        public string Header { get => _header; set => Set(ref _header, value); }
        public bool Enable { get => _enable; set => Set(ref _enable, value); }
        public bool IsLocked { get => _isLocked; set => Set(ref _isLocked, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public TimeSpan TimeStart { get => _timeStart; set => Set(ref _timeStart, value); }
        public TimeSpan TimeEnd { get => _timeEnd; set => Set(ref _timeEnd, value); }
        public BlendModes BlendMode { get => _blendMode; set => Set(ref _blendMode, value); }

        /// <summary>Timeline tint, "RRGGBB".</summary>
        public string Color { get => _color; set => Set(ref _color, value); }

        public MatteMode TrackMatteMode { get => _trackMatteMode; set => Set(ref _trackMatteMode, value); }

        /// <summary>The layer of the same composition whose alpha or luma masks this one; null for none.</summary>
        public Effect2D? TrackMatteSource { get => _trackMatteSource; set => Set(ref _trackMatteSource, value); }

        public bool IsExpanded { get; set; }
        public double AbsoluteY { get; set; }
        public double AbsoluteHeight { get; set; }
        public CompositionElementCollection Children { get; }
        public ICompositionElement? Parent { get; set; }
        public bool IsMediaMissing { get; set; }
        public bool IsHovered { get; set; }
        public bool IsLockedFlash { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>A copy of the layer with a copy of its effect (new effect id); the matte source is kept.</summary>
        public object Clone()
        {
            // The matte source is the same Effect2D instance as the original's. Children,
            // IsSelected and the layout state are not copied.
            var copy = new TimelineEffectItem
            {
                Header = Header,
                Enable = Enable,
                IsLocked = IsLocked,
                TimeStart = TimeStart,
                TimeEnd = TimeEnd,
                BlendMode = BlendMode,
                Color = Color,
                TrackMatteMode = TrackMatteMode,
                TrackMatteSource = TrackMatteSource,
            };
            // SetEffect must come first so that copy.MaskGroups exists for CopyTo.
            if (Effect != null)
                copy.SetEffect(Effect.CloneEffect());
            // When the copy has no masks, CopyTo gets null and does nothing.
            MaskGroups?.CopyTo(copy.MaskGroups);
            return copy;
        }

        public void SaveToXml(XmlDocument doc, XmlElement node, SaveOptions options)
        {
            node.SetAttribute("header", Header);
            node.SetAttribute("enable", Enable ? "1" : "0");
            node.SetAttribute("locked", IsLocked ? "1" : "0");
            node.SetAttribute("timeStart", TimeStart.Ticks.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("timeEnd", TimeEnd.Ticks.ToString(CultureInfo.InvariantCulture));
            // Enums are saved as integers, so renumbering BlendModes or MatteMode changes how
            // existing files read.
            node.SetAttribute("blend", ((int)BlendMode).ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("color", Color);
            node.SetAttribute("matteMode", ((int)TrackMatteMode).ToString(CultureInfo.InvariantCulture));
            // Left out when there is no source; MediaItemComposition checks HasAttribute for it.
            if (TrackMatteSource != null)
                node.SetAttribute("matteSource", TrackMatteSource.Id);
            if (Effect != null)
            {
                var e = doc.CreateElement("effect");
                Effect.SaveToXml(doc, e, options);
                node.AppendChild(e);
            }
            if (MaskGroups != null)
            {
                var m = doc.CreateElement("maskGroups");
                MaskGroups.SaveToXml(m);
                node.AppendChild(m);
            }
        }

        /// <summary>Reads a layer; the matte source id is resolved by the composition once all layers are read.</summary>
        public void LoadFromXml(XmlDocument doc, XmlElement node)
        {
            Header = node.GetAttribute("header");
            // Any value except "0", including a missing attribute, leaves the layer enabled;
            // locked needs exactly "1".
            Enable = node.GetAttribute("enable") != "0";
            IsLocked = node.GetAttribute("locked") == "1";
            // long.Parse throws on a missing or malformed attribute, so timeStart, timeEnd, blend
            // and matteMode are required.
            TimeStart = TimeSpan.FromTicks(long.Parse(node.GetAttribute("timeStart"), CultureInfo.InvariantCulture));
            TimeEnd = TimeSpan.FromTicks(long.Parse(node.GetAttribute("timeEnd"), CultureInfo.InvariantCulture));
            // The cast does not check that the number is a defined member.
            BlendMode = (BlendModes)int.Parse(node.GetAttribute("blend"), CultureInfo.InvariantCulture);
            Color = node.GetAttribute("color");
            TrackMatteMode = (MatteMode)int.Parse(node.GetAttribute("matteMode"), CultureInfo.InvariantCulture);
            // The effect is loaded before the masks, because only SetEffect creates MaskGroups for
            // a 2D effect.
            if (node["effect"] is { } e && Effects.Effect.FromXml(doc, e) is { } effect)
                SetEffect(effect);
            if (node["maskGroups"] is { } m)
                MaskGroups?.LoadFromXml(m);
        }

        public void Dispose() { }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // If the value equals the current one, the field is kept and no event is raised.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // CallerMemberName fills in the calling property's name.
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
