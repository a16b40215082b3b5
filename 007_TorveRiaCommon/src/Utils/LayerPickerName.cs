namespace TorveRia.Common.Utils;

/// <summary>
/// Подпись слоя в полях выбора: номер слоя в начале имени («2. Effect Layer 2») — иначе совпадающие имена не отличить.
/// Без номера — имя как есть.
/// </summary>
public static class LayerPickerName
{
    public static string For(int layerNumber, string header)
    {
        var name = header ?? string.Empty;
        // Zero or negative numbers mean no number; the name is returned unchanged.
        if (layerNumber <= 0)
            return name;

        var num = layerNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An empty name still shows its number, as "2.".
        return name.Length != 0 ? num + ". " + name : num + ".";
    }
}
