using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveRia.Support.Core;

/// <summary>Общие приёмы JSON для инструментов: чтение аргументов, обрезка текста, схемы аргументов.</summary>
public static class JsonOut
{
    /// <summary>Кириллица и знаки остаются читаемыми: ответы читает человек и агент, не браузер.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>Строковое поле; нет поля или null — <paramref name="def"/>, не строка — его JSON-текст.</summary>
    public static string Str(JsonElement e, string name, string def)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return def;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? def,
            JsonValueKind.Null or JsonValueKind.Undefined => def,
            _ => v.GetRawText(),
        };
    }

    /// <summary>Целое поле в пределах [min, max]; нет поля или не число — <paramref name="def"/>.</summary>
    public static int Int(JsonElement e, string name, int def, int min, int max)
    {
        var value = def;
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) value = (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue);
            else if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) value = s;
        }
        return Math.Clamp(value, min, max);
    }

    /// <summary>Текст не длиннее <paramref name="max"/> знаков; обрезанный помечается многоточием и длиной.</summary>
    public static string Cap(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length <= max ? text : text[..max] + $"… ({text.Length} знаков)";
    }

    public static JsonArray Arr<T>(IEnumerable<T> items)
    {
        var arr = new JsonArray();
        foreach (var item in items) arr.Add(JsonValue.Create(item));
        return arr;
    }

    /// <summary>JSON-схема аргументов: объект с перечисленными свойствами (name, type, description).</summary>
    public static JsonObject Schema(params (string Name, string Type, string Description)[] properties)
    {
        var props = new JsonObject();
        foreach (var (name, type, description) in properties)
            props[name] = new JsonObject { ["type"] = type, ["description"] = description };
        return new JsonObject { ["type"] = "object", ["properties"] = props };
    }

    /// <summary>То же, что <see cref="Schema"/>, с обязательными свойствами.</summary>
    public static JsonObject SchemaRequired(string[] required, params (string Name, string Type, string Description)[] properties)
    {
        var schema = Schema(properties);
        schema["required"] = Arr(required);
        return schema;
    }
}
