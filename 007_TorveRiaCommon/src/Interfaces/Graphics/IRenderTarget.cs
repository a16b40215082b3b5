namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Renders into a offscreen texture.
/// </summary>
public interface IRenderTarget : IDisposable
{
  /// <summary>
  /// Gets the width of the render target in pixels.
  /// </summary>
  int Width { get; }

  /// <summary>
  /// Gets the height of the render target in pixels.
  /// </summary>
  int Height { get; }

  /// <summary>
  /// MSAA sample count; flips (resolve, etc.) target only this. Default 1.
  /// </summary>
  int Samples => 1;

  /// <summary>
  /// Gets the color buffer texture.
  /// </summary>
  ITexture ColorTexture { get; }

  /// <summary>
  /// Gets the optional secondary color buffer texture.
  /// </summary>
  ITexture SecondColorTexture { get; }

  /// <summary>
  /// Swaps the primary and secondary color buffer textures.
  /// </summary>
  void Swap();

  /// <summary>
  /// Gets the previous color buffer texture from the last swap.
  /// </summary>
  ITexture PreviousTexture { get; }

  /// <summary>
  /// Clears the render target to a solid color.
  /// </summary>
  /// <param name="r">Red component (0-1).</param>
  /// <param name="g">Green component (0-1).</param>
  /// <param name="b">Blue component (0-1).</param>
  /// <param name="a">Alpha component (0-1).</param>
  void Clear(float r, float g, float b, float a);

  /// <summary>Image handle for accumulate compute (VkImage.Handle); 0 on GL.
  /// Deliberately Vulkan-coded: there is no backend-neutral replacement
  /// for this accumulate path — do not refactor it above the backend
  /// layer. The compute pass that consumes it is itself Vulkan-only.</summary>
  nint NativeHandle { get; }
}
