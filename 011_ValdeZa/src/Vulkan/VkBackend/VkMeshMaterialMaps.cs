namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Набор текстур материала меша: интерьер, нормаль, ORM и излучение.
/// </summary>
internal readonly record struct VkMeshMaterialMaps(
    VkTexture Interior,
    VkTexture Normal,
    VkTexture Orm,
    VkTexture Emission = null)
{
    /// <summary>
    /// Пустой набор без текстур.
    /// </summary>
    public static readonly VkMeshMaterialMaps None = new(null, null, null);
}
