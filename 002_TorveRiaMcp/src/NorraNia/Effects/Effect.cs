using System.ComponentModel;
using System.Xml;
using NorraNia.Property;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia.Effects
{
    /// <summary>
    /// An effect of a composition layer: its logical id, name and parameters. The pixels are the engine's; the
    /// model holds what the editor and the project file hold.
    /// </summary>
    public abstract class Effect : INamedObject, INotifyPropertyChanged
    {
        private string _header = string.Empty;

        protected Effect()
        {
            PropertyManager = new PropertyManager();
        }

        /// <summary>Logical id, unique in the project; stays the same across save and load.</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Header
        {
            get => _header;
            set
            {
                if (_header == value) return;
                _header = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Header)));
            }
        }

        public PropertyManager PropertyManager { get; }

        /// <summary>The gradient parameters, which the property panel edits as stops rather than as a value.</summary>
        public List<GradientProperty> Gradients { get; } = new();

        /// <summary>What the effect is in a project file: a built-in code or "isf:&lt;guid&gt;".</summary>
        public abstract string TypeKey { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected GradientProperty AddGradient(string name, string key, IReadOnlyList<(double Pos, LSColor Color)> stops)
        {
            var g = new GradientProperty(name, key, stops);
            Gradients.Add(g);
            PropertyManager.Add(g);
            return g;
        }

        /// <summary>A copy with a fresh id and the same parameter values.</summary>
        public Effect CloneEffect()
        {
            var copy = EffectFactory.CreateByKey(TypeKey)
                       ?? throw new InvalidOperationException("effect '" + TypeKey + "' cannot be created");
            copy.Header = Header;
            PropertyManager.CopyTo(copy.PropertyManager);
            CopyTo(copy);
            return copy;
        }

        protected virtual void CopyTo(Effect copy) { }

        public virtual void SaveToXml(XmlDocument doc, XmlElement node, SaveOptions options)
        {
            node.SetAttribute("type", TypeKey);
            node.SetAttribute("id", Id);
            node.SetAttribute("header", Header);
            PropertyManager.SaveToXml(doc, node, options);
        }

        public virtual void LoadFromXml(XmlDocument doc, XmlElement node)
        {
            if (node.HasAttribute("id")) Id = node.GetAttribute("id");
            Header = node.GetAttribute("header");
            PropertyManager.LoadFromXml(doc, node);
        }

        /// <summary>Creates the effect a project file names, with its stored values.</summary>
        public static Effect? FromXml(XmlDocument doc, XmlElement node)
        {
            var effect = EffectFactory.CreateByKey(node.GetAttribute("type"));
            effect?.LoadFromXml(doc, node);
            return effect;
        }
    }
}
