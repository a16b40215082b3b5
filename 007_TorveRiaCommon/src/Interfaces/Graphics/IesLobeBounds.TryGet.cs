namespace TorveRia.Common.Interfaces.Graphics;

public static partial class IesLobeBounds
{
    /// <summary>The built lobe of <paramref name="tile"/>; false for a tile out of range or not built.</summary>
    public static bool TryGet(int tile, out Lobe lobe)
    {
        lobe = tile >= 0 && tile < _entries.Length ? System.Threading.Volatile.Read(ref _entries[tile]) : null;
        return lobe != null;
    }
}
