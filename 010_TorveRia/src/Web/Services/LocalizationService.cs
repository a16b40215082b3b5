/*
 * Holds the app's chosen culture. SetLanguage applies it to the current culture and UI culture,
 * then raises CultureChanged; an unknown name throws from CultureInfo before any state changes.
 */
using System.Globalization;

namespace TorveRia.Web.Services;

public sealed class LocalizationService
{
    public CultureInfo CurrentCulture { get; private set; }

    public event Action? CultureChanged;

    public LocalizationService()
    {
        CurrentCulture = CultureInfo.CurrentCulture;
    }

    public void SetLanguage(string culture)
    {
        var c = new CultureInfo(culture);
        CultureInfo.CurrentCulture = c;
        CultureInfo.CurrentUICulture = c;
        CurrentCulture = c;
        CultureChanged?.Invoke();
    }
}
