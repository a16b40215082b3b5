using System.Drawing;
using TorveRia.Common;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Extensions;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan implementation of ITextureRectangles.
/// </summary>
public sealed class VkTextureRectangles : ITextureRectangles
{
  public int TextureHandle { get; }
  public RectangleF Rectangle { get; }
  public BlendModes BlendMode { get; }
  public Size TextureSize { get; }
  public float Opacity { get; set; } = 1f;

  private readonly bool _ownsTexture;

  /// <summary>
  /// The rectangle is kept as given and is expected in normalized units, per the parameter name.
  /// </summary>
  internal VkTextureRectangles(BlendModes mode, int textureHandle, RectangleF normalizedRectangle, Size textureSize, bool ownsTexture)
  {
    BlendMode = mode;
    TextureHandle = textureHandle;
    Rectangle = normalizedRectangle;
    TextureSize = textureSize;
    _ownsTexture = ownsTexture;
  }

  /// <summary>
  /// Does nothing, whatever ownsTexture was given, so the texture is not released here.
  /// </summary>
  public void Dispose()
  {
  }
}
