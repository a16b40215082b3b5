/*
 * Holds one drawable texture region: a texture handle, a rectangle, a blend mode and a texture
 * size, all fixed by the internal constructor, plus an opacity that defaults to 1 and can change.
 * Dispose reaches the texture only for an owning instance.
 */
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
  private readonly VkGraphicsDevice? _device;

  internal VkTextureRectangles(BlendModes mode, int textureHandle, RectangleF normalizedRectangle, Size textureSize, bool ownsTexture, VkGraphicsDevice? device = null)
  {
    BlendMode = mode;
    TextureHandle = textureHandle;
    Rectangle = normalizedRectangle;
    TextureSize = textureSize;
    _ownsTexture = ownsTexture;
    _device = device;
  }

  /// <summary>
  /// Releases the texture, through the device that resolves its handle, when ownsTexture was given.
  /// </summary>
  public void Dispose()
  {
    // Even for an owner, nothing happens when no device was passed or when the device resolves the
    // handle to null.
    if (_ownsTexture) _device?.ResolveTexture(TextureHandle)?.Dispose();
  }
}
