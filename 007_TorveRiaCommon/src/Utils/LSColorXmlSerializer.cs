using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace TorveRia.Common.Utils;

/// <summary>Сериализация цвета в строку XML-атрибута: запись — «r;g;b;w;w1;w2»; чтение — этот вид (от 3 до 6 чисел через «;» или «,») или '#RRGGBB' / '#RRGGBBaa', где байт прозрачности идёт в w.</summary>
public static class LSColorXmlSerializer
{
    /// <summary>Текстовая строка значения атрибута.</summary>
    public static string Serialize(LSColor color)
        => string.Join(';',
            color.R.ToString(CultureInfo.InvariantCulture),
            color.G.ToString(CultureInfo.InvariantCulture),
            color.B.ToString(CultureInfo.InvariantCulture),
            color.W.ToString(CultureInfo.InvariantCulture),
            color.W1.ToString(CultureInfo.InvariantCulture),
            color.W2.ToString(CultureInfo.InvariantCulture));

    /// <summary>Разбор строки атрибута: '#RRGGBB', '#RRGGBBaa' или от 3 до 6 чисел через «;» или «,». Битый или неполный вид — false.</summary>
    public static bool TryDeserialize(string s, out LSColor color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(s))
            return false;

        if (s[0] == '#')
        {
            try
            {
                // Only the first 7 characters are read as #RRGGBB; longer text other than a
                // 9-character form quietly ignores the rest.
                var c = ColorTranslator.FromHtml(s.Substring(0, 7));
                // An alpha byte turns into W in 0..1, while RGB are scaled by 255; without alpha W
                // is 0.
                var a = s.Length == 9 ? int.Parse(s.AsSpan(7, 2), NumberStyles.HexNumber, null) / 255f : 0f;
                color = new LSColor(c.R / 255f, c.G / 255f, c.B / 255f, a, 0f, 0f);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Mixed separators such as "1;2,3" are accepted; empty parts make TryParse fail.
        var parts = s.Split(',', ';');
        if (parts.Length < 3 || parts.Length > 6)
            return false;

        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float R) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float G) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float B))
            return false;

        float W = 0f, W1 = 0f, W2 = 0f;
        if (parts.Length >= 4 && !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out W))
            return false;
        if (parts.Length >= 5 && !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out W1))
            return false;
        if (parts.Length >= 6 && !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out W2))
            return false;

        color = new LSColor(R, G, B, W, W1, W2);
        return true;
    }

    /// <summary>Записать в атрибут узла.</summary>
    public static void WriteColorAttribute(XmlDocument doc, XmlNode node, string name, LSColor color)
    {
        var attribute = doc.CreateAttribute(name);
        attribute.Value = Serialize(color);
        // On a node without attributes, such as a document node, the write is silently skipped.
        node.Attributes?.Append(attribute);
    }

    /// <summary>Прочитать из атрибута узла; пусто или битый вид — цвет по умолчанию.</summary>
    public static LSColor ReadColorAttribute(XmlNode node, string name)
    {
        var s = node.Attributes?[name]?.Value;
        // A missing attribute and a broken value both give default.
        return s != null && TryDeserialize(s, out var color) ? color : default;
    }
}
