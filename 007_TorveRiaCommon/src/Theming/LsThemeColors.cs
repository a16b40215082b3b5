using System.Drawing;

namespace TorveRia.Common.Theming;

/// <summary>
/// The colours of the current UI theme by role name. The UI sets the theme; until then every role
/// reads its fallback.
/// </summary>
public static class LsThemeColors
{
    private static ThemeColorsSnapshot _current = new(new Dictionary<string, Color>());

    public static ThemeColorsSnapshot Current => Volatile.Read(ref _current);

    /// <summary>Raised after the theme changed.</summary>
    public static event Action? ThemeChanged;

    public static void Set(ThemeColorsSnapshot theme)
    {
        Volatile.Write(ref _current, theme ?? throw new ArgumentNullException(nameof(theme)));
        ThemeChanged?.Invoke();
    }
}

/// <summary>One theme's colours by role name.</summary>
public sealed class ThemeColorsSnapshot
{
    private readonly IReadOnlyDictionary<string, Color> _roles;

    public ThemeColorsSnapshot(IReadOnlyDictionary<string, Color> roles) => _roles = roles;

    /// <summary>The role's colour, or <paramref name="fallback"/> when the theme does not name it.</summary>
    public Color Role(string role, Color fallback) => _roles.TryGetValue(role, out var c) ? c : fallback;
}
