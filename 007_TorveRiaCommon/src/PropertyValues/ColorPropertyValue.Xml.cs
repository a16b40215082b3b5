using TorveRia.Common.Utils;
using OpenTK.Mathematics;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

public partial class ColorPropertyValue
{
    /// <summary>
    /// Сохраняет свойство; атрибут <c>alpha</c> записывается только там, где
    /// <see cref="ShaderAlpha"/> задано явно.
    /// </summary>
    public override void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions options)
    {
        base.SaveToXml(doc, node, options);
        // In Normal mode the base text is replaced by the full colour text, which also holds the
        // white channels.
        if (Mode == PropertyValueMode.Normal && node.Attributes?["value"] != null)
        {
            node.Attributes["value"].Value = LSColorXmlSerializer.Serialize(Color);
        }
        // Written only when set, so a file without alpha loads back as null, not as 1.
        if (_shaderAlpha is { } alpha)
        {
            // Формат "R" для точного восстановления значения.
            var attr = doc.CreateAttribute(AlphaAttribute);
            // Round-trip format with invariant culture, so the number reads back the same whatever
            // the locale.
            attr.Value = alpha.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            node.Attributes!.Append(attr);
        }
    }

    /// <summary>
    /// Копирует свойство, включая <see cref="ShaderAlpha"/>.
    /// </summary>
    public override void CopyTo(IPropertyEntry target)
    {
        base.CopyTo(target);
        if (target is ColorPropertyValue cpv)
        {
            cpv.ShaderAlpha = _shaderAlpha;
        }
    }

    /// <summary>
    /// Читает свойство; при отсутствии атрибута <c>alpha</c> или нечитаемом
    /// значении <see cref="ShaderAlpha"/> сбрасывается в null.
    /// </summary>
    public override void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        // The value attribute is taken out before the base load so the base class does not parse
        // it as a plain vector.
        var saved = node.Attributes?["value"]?.Value;
        if (saved is not null)
        {
            // Значение цвета разбирается здесь, а не в базовом классе.
            node.Attributes.RemoveNamedItem("value");
        }

        // Loads with value removed; the attribute is put back at the end so the node is the same
        // after loading.
        base.LoadFromXml(doc, node);

        var alpha = node.Attributes?[AlphaAttribute]?.Value;
        // A value that parses is clamped by the ShaderAlpha setter; a value that does not parse
        // gives null, not 1.
        ShaderAlpha = alpha is not null && float.TryParse(
            alpha, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;

        // В режиме Normal цвет и дополнительные компоненты восстанавливаются
        // из сохранённой строки; нечитаемая строка даёт нулевой цвет.
        if (Mode == PropertyValueMode.Normal && saved is not null)
        {
            if (LSColorXmlSerializer.TryDeserialize(saved, out var restored))
            {
                // Fields are set directly so no key is written and no Color setter logic runs
                // while loading.
                _normalValue = restored.Vector;
                _whiteVector = restored.WwwVector;
            }
            else
            {
                _normalValue = new Vector4(0f, 0f, 0f, 0f);
                _whiteVector = Vector4.Zero;
            }
            OnPropertyChanged(nameof(Value));
        }

        // Put back in any mode, not only Normal, because it was removed in any mode.
        if (saved is not null)
        {
            // Возвращаем атрибут value в узел.
            var attr = doc.CreateAttribute("value");
            attr.Value = saved;
            node.Attributes!.Append(attr);
        }
    }
}
