using NorraNia.ArtNet;
using NorraNia.Global;
using TorveRia.Common.Interfaces;

namespace NorraNia.Factories
{
    /// <summary>Makes new devices with the program's defaults.</summary>
    public interface IArtNetFactory
    {
        IArtNetConverter CreateArtNetConverter(int portCount);

        IBaseTorveRiaPlayer CreateTorveRiaPlayer();
    }

    public sealed class ArtNetFactory : IArtNetFactory
    {
        public IArtNetConverter CreateArtNetConverter(int portCount) => new ArtNetConverter(portCount);

        /// <summary>A player of the current model with its built-in converter (the model's port count).</summary>
        public IBaseTorveRiaPlayer CreateTorveRiaPlayer()
        {
            TorveRiaPlayer player = new TorveRiaPlayer { Header = Preferences.TorveRiaPlayerName };
            player.AddItem(new ArtNetConverterInternal(player.ModelPortCount));
            return player;
        }
    }
}
