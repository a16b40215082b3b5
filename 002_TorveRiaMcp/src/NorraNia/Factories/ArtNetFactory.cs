using System.Linq;
using NorraNia.ArtNet;
using NorraNia.Global;
using TorveRia.Common.Interfaces;

namespace NorraNia.Factories
{
    /// <summary>Makes new devices with the program's defaults; their universes follow on from the project's last one.</summary>
    public interface IArtNetFactory
    {
        IArtNetConverter CreateArtNetConverter(int portCount);

        IBaseTorveRiaPlayer CreateTorveRiaPlayer();
    }

    public sealed class ArtNetFactory : IArtNetFactory
    {
        private readonly ICurrentLsProjectService _project;

        public ArtNetFactory(ICurrentLsProjectService project)
        {
            _project = project;
        }

        /// <summary>One past the highest universe the project's converters send (1 when there is none).</summary>
        private int NextUniverse() =>
            (_project.CurrentProject?.ArtNetProjectData?.AllConverters().SelectMany(c => c.PortList).Select(p => p.LastUniverse1).DefaultIfEmpty(0).Max() ?? 0) + 1;

        public IArtNetConverter CreateArtNetConverter(int portCount) => new ArtNetConverter(portCount) { StartUniverse = NextUniverse() };

        /// <summary>A player of the current model with its built-in converter (the model's port count).</summary>
        public IBaseTorveRiaPlayer CreateTorveRiaPlayer()
        {
            TorveRiaPlayer player = new TorveRiaPlayer { Header = Preferences.TorveRiaPlayerName };
            player.AddItem(new ArtNetConverterInternal(player.ModelPortCount) { StartUniverse = NextUniverse() });
            return player;
        }
    }
}
