using TorveRia.Common.Enums;
using TorveRia.Mcp.Permissions;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Правила триггеров и действий — без ядра LightStream, чистая логика: несколько
/// точек входа собирают одни и те же условия, действия и правки, и расходиться им нельзя.
/// </summary>
public static class TriggerRules
{
    // --- источники и варианты условия -----------------------------------------

    /// <summary>Источники сигнала; <c>WEB:*</c> шлет страница — адрес той страницы.</summary>
    public static readonly string[] Sources =
        ["ARTNET", "MIDI", "MODBUS", "WEATHER", "OSC", "WEB:Slider", "WEB:Color", "WEB:Button", "WEB:ToggleButton", "WEB:Text"];

    /// <summary>Варианты условия в схеме: как именно адрес сравнивается с порогом.</summary>
    public static readonly string[] ConditionKinds = ["change", "equals", "range", "above", "below"];

    // --- действия триггера -----------------------------------------------------

    private static readonly (string Key, SetPropertyOutputType Type)[] Outputs =
    [
        ("input", SetPropertyOutputType.Input),
        ("constant", SetPropertyOutputType.Constant),
        ("scaled", SetPropertyOutputType.Scaled),
        ("map_range", SetPropertyOutputType.MapRange),
        ("toggle", SetPropertyOutputType.Toggle),
        ("pulse", SetPropertyOutputType.Pulse),
    ];

    private static readonly (string Key, GroupTransportVerb Verb)[] Verbs =
    [
        ("play", GroupTransportVerb.Play),
        ("pause", GroupTransportVerb.Pause),
        ("stop", GroupTransportVerb.Stop),
        ("toggle", GroupTransportVerb.TogglePlay),
        ("play_while_on", GroupTransportVerb.PlayWhileOn),
    ];

    /// <summary>Виды действий, как их пишут в tool'ах; перечень — для текста ошибок и схемы.</summary>
    public static readonly string[] ActionKinds =
        ["set_property", "set_text", "play_scene", "pause_scene", "stop_scene", "group_transport", "group_assign"];

    // --- разбор тула в ядровые значения ----------------------------------------

    /// <summary>
    /// Источник из тула. Пробелы убираются, а подчеркивание или дефис вместо
    /// двоеточия — не ошибка. Неизвестный источник недопустим: триггер с ним
    /// тихо молчит.
    /// </summary>
    public static string NormalizeSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            throw new McpToolException("source is required");
        // Every space is removed, not just the ends, so "WEB: Button" matches "WEB:Button".
        string s = source.Trim().Replace(" ", "");
        // The result is always the canonical spelling from Sources, whatever casing came in.
        foreach (string known in Sources)
            if (string.Equals(known, s, StringComparison.OrdinalIgnoreCase))
                return known;
        // Second pass only: "web_button" or "WEB-Button" becomes "WEB:Button". Sources with no
        // colon gain nothing from it.
        string underscored = s.Replace('_', ':').Replace('-', ':');
        foreach (string known in Sources)
            if (string.Equals(known, underscored, StringComparison.OrdinalIgnoreCase))
                return known;
        throw new McpToolException("source must be one of: " + string.Join(", ", Sources));
    }

    /// <summary>
    /// Дискретный контрол страницы: шлет значение только по событию (нажатие,
    /// клик), а не непрерывно.
    /// </summary>
    public static bool IsDiscrete(string source) => source is "WEB:Color" or "WEB:Button" or "WEB:ToggleButton" or "WEB:Text";

    /// <summary>
    /// Условие из тула: вариант задается либо явно (<c>kind</c>), либо выводится из
    /// переданных значения и порогов; без них условие ловит любое новое значение.
    /// </summary>
    public static IAddressableCondition BuildCondition(string source, string? address, string? kind, string? value, double? min, double? max)
    {
        string normalized = NormalizeSource(source);
        string addr = (address ?? "").Trim();
        // Only WEB sources may leave the address empty; every other source needs one to match on.
        if (addr.Length == 0 && !normalized.StartsWith("WEB", StringComparison.Ordinal))
            throw new McpToolException("address is required (DMX channel, MIDI note/CC, ModBus register, weather field, OSC path)");
        // With no kind given: a value means equals, both bounds mean range, one bound means above
        // or below, nothing means change. An explicit kind always wins over these guesses.
        string k = (kind ?? (value is not null ? "equals" : min is not null && max is not null ? "range"
            : min is not null ? "above" : max is not null ? "below" : "change")).Trim().ToLowerInvariant();
        switch (k)
        {
            case "change":
                return new AnyCondition(normalized, addr);
            case "equals":
                if (string.IsNullOrEmpty(value))
                    throw new McpToolException("value is required for kind=equals");
                return new EqualCondition(normalized, addr, value);
            case "range":
                if (min is null || max is null)
                    throw new McpToolException("min and max are required for kind=range");
                // Equal bounds pass, so min == max makes a range of one point.
                if (max < min) throw new McpToolException("max must not be less than min");
                return new RangeCondition(normalized, addr, min.Value, max.Value) { Mode = "range" };
            case "above":
                if (min is null)
                    throw new McpToolException("min is required for kind=above");
                // If max is not given, double.MaxValue stands in for the open top; KindOf relies
                // on that bound.
                return new RangeCondition(normalized, addr, min.Value, max ?? double.MaxValue) { Mode = "above" };
            case "below":
                if (max is null)
                    throw new McpToolException("max is required for kind=below");
                // If min is not given, double.MinValue stands in for the open bottom.
                return new RangeCondition(normalized, addr, min ?? double.MinValue, max.Value) { Mode = "below" };
            default:
                throw new McpToolException("kind must be one of: " + string.Join(", ", ConditionKinds));
        }
    }

    /// <summary>Обратное отображение для чтения: вид условия по его типу.</summary>
    public static string KindOf(IAddressableCondition condition) => condition switch
    {
        AnyCondition => "change",
        EqualCondition => "equals",
        RangeCondition r => r.Mode switch
        {
            "above" => "above",
            "below" => "below",
            "range" => "range",
            // Без Mode вид определяется по открытой стороне: её граница — сентинел.
            _ => r.Min <= double.MinValue / 2 ? "below" : r.Max >= double.MaxValue / 2 ? "above" : "range",
        },
        _ => "other",
    };

    public static SetPropertyOutputType ParseOutputType(string? name)
    {
        // A dash counts as an underscore, so "map-range" parses as map_range.
        string key = (name ?? "").Trim().ToLowerInvariant().Replace('-', '_');
        foreach ((string k, SetPropertyOutputType t) in Outputs)
            if (k == key) return t;
        throw new McpToolException("output_type must be one of: " + string.Join(", ", Outputs.Select(o => o.Key)));
    }

    /// <summary>
    /// A value with no table entry gives a default tuple with a null Key, so its number is returned
    /// as text instead.
    /// </summary>
    public static string OutputTypeName(SetPropertyOutputType type) =>
        Outputs.FirstOrDefault(o => o.Type == type).Key ?? ((int)type).ToString();

    public static GroupTransportVerb ParseVerb(string? name)
    {
        string key = (name ?? "").Trim().ToLowerInvariant().Replace('-', '_');
        foreach ((string k, GroupTransportVerb v) in Verbs)
            if (k == key) return v;
        throw new McpToolException("verb must be one of: " + string.Join(", ", Verbs.Select(v => v.Key)));
    }

    public static string VerbName(GroupTransportVerb verb) =>
        Verbs.FirstOrDefault(v => v.Verb == verb).Key ?? ((int)verb).ToString();

    /// <summary>
    /// An empty or missing name means None, not an error.
    /// </summary>
    public static GroupPlaybackKind ParseAssignKind(string? name) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "scene" => GroupPlaybackKind.Scene,
        "playlist" => GroupPlaybackKind.Playlist,
        "none" or "" => GroupPlaybackKind.None,
        _ => throw new McpToolException("assign_kind must be scene, playlist or none"),
    };

    public static string AssignKindName(GroupPlaybackKind kind) => kind switch
    {
        GroupPlaybackKind.Scene => "scene",
        GroupPlaybackKind.Playlist => "playlist",
        _ => "none",
    };

    // --- удаление из коллекции редактора ----------------------------------------

    /// <summary>
    /// Порядок удаления по списку: с конца, чтобы удаление не сдвигало еще не
    /// удаленные индексы. Дубликаты схлопываются; индекс за пределом — ошибка,
    /// не тихий пропуск.
    /// </summary>
    public static IReadOnlyList<int> DeleteOrder(IEnumerable<int>? indexes, int count)
    {
        // Duplicates are removed before checking, so [2, 2] deletes one item only once.
        List<int> order = (indexes ?? []).Distinct().ToList();
        if (order.Count == 0)
            throw new McpToolException("indexes is required");
        // Every index is checked before any is returned, so one bad index rejects the whole batch.
        foreach (int i in order)
            if (i < 0 || i >= count)
                throw new McpToolException($"index {i} is out of range (0..{count - 1})");
        // Sorted from high to low: [1, 4, 2] gives [4, 2, 1].
        order.Sort((a, b) => b.CompareTo(a));
        return order;
    }
}
