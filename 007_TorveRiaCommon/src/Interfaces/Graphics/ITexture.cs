using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// A 2D texture. <see cref="IDisposable.Dispose"/> releases it.
/// </summary>
public interface ITexture : IDisposable
{
    /// <summary>Pixel width of the allocated storage.</summary>
    int Width { get; }

    /// <summary>Pixel height of the allocated storage.</summary>
    int Height { get; }

    /// <summary>Storage format.</summary>
    TextureFormat Format { get; }

    /// <summary>
    /// Uploads tightly-packed pixel data, in the format's native component order.
    /// </summary>
    void Upload(nint data, int width, int height);

    /// <summary>
    /// Uploads tightly-packed pixel data, in the format's native component order. The managed
    /// overload of <see cref="Upload(nint,int,int)"/>.
    /// </summary>
    void Upload(ReadOnlySpan<byte> data);

    /// <summary>
    /// Uploads a tightly-packed sub-rectangle.
    /// </summary>
    void UploadRegion(nint data, int x, int y, int width, int height);

    /// <summary>
    /// Uploads a sub-rectangle with explicit unpack parameters.
    /// </summary>
    void UploadRegion(nint data, int x, int y, int width, int height, PixelUploadParams uploadParams);

    /// <summary>
    /// Reads back the texture's pixels, tightly packed in the format's native component order.
    /// </summary>
    byte[] Download();

    /// <summary>
    /// Reads back the texture's pixels as tightly-packed BGRA bytes.
    /// </summary>
    byte[] DownloadBgra();

    /// <summary>
    /// Uploads tightly-packed BGRA pixel data (byte B, G, R, A).
    /// </summary>
    void UploadBgra(nint data, int width, int height);

    /// <summary>
    /// Uploads BGRA pixel data with explicit unpack parameters.
    /// </summary>
    void UploadBgra(nint data, int width, int height, PixelUploadParams uploadParams);

    /// <summary>
    /// Binds this texture to texture unit <paramref name="unit"/>.
    /// </summary>
    void BindToUnit(int unit);

    /// <summary>Sets the S/T wrap modes.</summary>
    void SetWrap(TextureWrap s, TextureWrap t);

    /// <summary>Sets the min/mag filters.</summary>
    void SetFilter(TextureFilter min, TextureFilter mag);

    /// <summary>
    /// Sets the alpha channel's texture swizzle to one, so formats without an alpha channel
    /// sample a defined alpha.
    /// </summary>
    void SetSwizzleAlphaOne();

    /// <summary>
    /// Native resource handle of the texture.
    /// </summary>
    nint NativeHandle { get; }

    /// <summary>
    /// Releases native-resource ownership without deleting the resource, returning its raw
    /// handle.
    /// </summary>
    nint Detach();

    /// <summary>
    /// Uploads <paramref name="buffer"/>'s contents into the given sub-rectangle: binds the
    /// buffer as the upload source, uploads the region from offset zero, then unbinds it.
    /// </summary>
    void UploadFromBuffer(IMappedBuffer buffer, int x, int y, int width, int height, PixelUploadParams uploadParams)
    {
        // Binding first makes the null pointer passed next read as offset zero into the bound
        // buffer instead of a client-memory address.
        buffer.BindForTextureUpload();
        // Zero is an offset into the bound buffer here, so the data comes from the buffer's start;
        // the region must fit within what the buffer holds.
        UploadRegion(nint.Zero, x, y, width, height, uploadParams);
        // Unbinding restores ordinary pointer uploads; if the buffer stayed bound, later Upload
        // calls would read their pointers as buffer offsets.
        buffer.Unbind();
    }
}
