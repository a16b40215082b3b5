using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Imports a texture that another process shares through Spout; null where that is not possible.</summary>
public interface ISpoutInterop
{
    ITexture? ImportSpoutSharedTexture(IntPtr kmtShareHandle, int width, int height, TextureFormat format);
}
