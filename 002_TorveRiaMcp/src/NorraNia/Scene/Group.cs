using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace NorraNia
{
    /// <summary>
    /// A folder of the 3D scene tree. It has no transform of its own; hiding or locking it hides or
    /// locks what it holds (Node.IsHiddenByAncestorGroup / IsLockedByAncestorGroup).
    /// </summary>
    public class Group : BaseViewModel, INamedObject, IColorTag, IGroupLock, IGroupVisibility
    {
        private string _header = string.Empty;
        private string _color;
        private bool _locked;
        private bool _visible = true;

        public Group()
        {
        }

        public Group(string header, string color = null)
        {
            _header = header ?? string.Empty;
            _color = color;
        }

        public System.Guid Id { get; set; } = System.Guid.NewGuid();

        public string Header
        {
            get => _header;
            set { if (_header == value) return; _header = value ?? string.Empty; OnPropertyChanged(nameof(Header)); }
        }

        /// <summary>#RRGGBB, or null for no colour.</summary>
        public string Color
        {
            get => _color;
            set { if (_color == value) return; _color = value; OnPropertyChanged(nameof(Color)); }
        }

        public bool Locked
        {
            get => _locked;
            set { if (_locked == value) return; _locked = value; OnPropertyChanged(nameof(Locked)); }
        }

        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; OnPropertyChanged(nameof(Visible)); }
        }

        public override string ToString() => Header;
    }
}
