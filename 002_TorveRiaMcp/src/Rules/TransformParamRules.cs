namespace TorveRia.Mcp.Rules;

/// <summary>
/// Параметры слоёв, которые живут не в <c>LSVisual.Parameters</c>, а на трансформе
/// материала (<c>LSMaterial.Transform</c>). Их ключи в инструментах и в файле показа
/// идут с префиксом <see cref="Prefix"/>.
/// </summary>
public static class TransformParamRules
{
    /// <summary>Префикс имени столбца в файле показа: <c>transform.pos</c>, <c>transform.off</c>.</summary>
    public const string Prefix = "transform.";

    /// <summary>
    /// Group names, kept apart from the key prefix: the prefix carries a trailing dot and the group
    /// name does not.
    /// </summary>
    public const string TransformGroup = "transform";
    public const string EffectGroup = "effect";

    /// <summary>
    /// Inverse of TryStripPrefix for a non-empty inner key: "pos" becomes "transform.pos", which
    /// strips back to "pos".
    /// </summary>
    public static string KeyOf(string innerKey) => Prefix + innerKey;

    /// <summary>
    /// Имя параметра трансформа без префикса; ключ без префикса или с пустым
    /// остатком не подходит.
    /// </summary>
    public static bool TryStripPrefix(string paramKey, out string innerKey)
    {
        // innerKey is set before any early return, so a false result still leaves it non-null.
        innerKey = string.Empty;
        if (string.IsNullOrWhiteSpace(paramKey)) return false;
        string t = paramKey.Trim();
        // The prefix match ignores case, so "Transform.pos" is accepted; the inner key keeps the
        // caller's casing.
        if (!t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        innerKey = t.Substring(Prefix.Length);
        // "transform." on its own matches the prefix but leaves nothing, so it is rejected.
        return innerKey.Length > 0;
    }

    /// <summary>Короткая подсказка по формату — для схемы инструмента и описания свойства.</summary>
    public static string HintOf(string innerKey) => innerKey switch
    {
        "pos" => "[x, y] in mapping field cells: where the layer's anchor point stands on the field",
        "rot" => "rotation around the anchor point, degrees",
        "scl" => "[x, y] scale in percent (100 = texture pixel per field cell)",
        "anc" => "[x, y] anchor point inside the layer, in texture pixels from its corner (centre = size / 2)",
        "size" => "[width, height] of the layer's texture in pixels",
        "tile" => "[x, y] texture repeat count (UV tiling, 1 = once)",
        "off" => "[x, y] texture shift (UV offset)",
        _ => string.Empty,
    };
}
