/*
 * An observable record of one remote console. It holds the console's hostname, address, version,
 * project, composition, playback and Art-Net status, frame rate, last-seen time, online flag,
 * project hash, sync flag and mapping. Every settable property goes through Set, which raises
 * PropertyChanged under that property's own name only when the stored value changes.
 */
namespace TorveRia.Common.LsLink
{
    using System;
    using System.Runtime.CompilerServices;
    using System.ComponentModel;

    public sealed class LsLinkConsoleInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Init-only and stored outside Set, so it is fixed after construction and never raises a
        /// change event.
        /// </summary>
        public string Key { get; init; } = string.Empty;

        public string Hostname
        {
            get => _hostname;
            set => Set(ref _hostname, value);
        }

        public string Address
        {
            get => _address;
            set => Set(ref _address, value);
        }

        public string Version
        {
            get => _version;
            set => Set(ref _version, value);
        }

        public string ProjectName
        {
            get => _projectName;
            set => Set(ref _projectName, value);
        }

        public string ProjectPath
        {
            get => _projectPath;
            set => Set(ref _projectPath, value);
        }

        public string Composition
        {
            get => _composition;
            set => Set(ref _composition, value);
        }

        public string PlaybackStatus
        {
            get => _playbackStatus;
            set => Set(ref _playbackStatus, value);
        }

        public string ArtNetStatus
        {
            get => _artNetStatus;
            set => Set(ref _artNetStatus, value);
        }

        public int Fps
        {
            get => _fps;
            set => Set(ref _fps, value);
        }

        public DateTime LastSeen
        {
            get => _lastSeen;
            set => Set(ref _lastSeen, value);
        }

        public bool IsOnline
        {
            get => _isOnline;
            set => Set(ref _isOnline, value);
        }

        public string ProjectHash
        {
            get => _projectHash;
            set => Set(ref _projectHash, value);
        }

        /// <summary>
        /// Three states: true, false and null. Set compares null with null as equal, so assigning
        /// null twice raises one event at most.
        /// </summary>
        public bool? IsProjectInSync
        {
            get => _isProjectInSync;
            set => Set(ref _isProjectInSync, value);
        }

        public string MappingPath
        {
            get => _mappingPath;
            set => Set(ref _mappingPath, value);
        }

        public string MappingName
        {
            get => _mappingName;
            set => Set(ref _mappingName, value);
        }

        /// <summary>
        /// The string fields start empty rather than null. Set accepts null, though, so a getter
        /// can still return null after such an assignment.
        /// </summary>
        private string _hostname = string.Empty;
        private string _address = string.Empty;
        private string _version = string.Empty;
        private string _projectName = string.Empty;
        private string _projectPath = string.Empty;
        private string _composition = string.Empty;
        private string _playbackStatus = string.Empty;
        private string _artNetStatus = string.Empty;
        private int _fps;
        private DateTime _lastSeen;
        private bool _isOnline;
        private string _projectHash = string.Empty;
        private bool? _isProjectInSync;
        private string _mappingPath = string.Empty;
        private string _mappingName = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The check uses object.Equals, so strings compare by content and value types are compared
        /// by value after boxing. CallerMemberName supplies the calling property's name. For
        /// example, setting Fps from 30 to 30 returns without an event. Setting it from 30 to 25
        /// stores 25 and raises PropertyChanged with the name "Fps".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value))
                return;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
