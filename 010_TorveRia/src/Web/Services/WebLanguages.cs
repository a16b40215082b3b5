/*
 * Lists the languages the web interface offers and reduces a culture tag to one of them, falling
 * back to "en".
 */
namespace TorveRia.Web.Services;

public static class WebLanguages
{
	public sealed record Language(string Culture, string Name);

	public static readonly IReadOnlyList<Language> All =
	[
		new("en", "English"),
		new("ru", "Русский"),
		new("zh", "简体中文"),
		new("zh-Hant", "繁體中文"),
		new("it", "Italiano"),
		new("de", "Deutsch"),
		new("fr", "Français"),
		new("es", "Español"),
		new("ja", "日本語"),
		new("ko", "한국어"),
		new("pt", "Português"),
		new("pl", "Polski"),
		new("tr", "Türkçe"),
		new("ar", "العربية")
	];

	public static string Normalize(string culture)
	{
		if (string.IsNullOrEmpty(culture)) return "en";

		// Simplified and Traditional Chinese have different scripts, so neither
		// can be transformed into the other without losing the user's input.
		if (culture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
		    || culture.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
		    || culture.Equals("zh-HK", StringComparison.OrdinalIgnoreCase))
			return "zh-Hant";

		// Keeps the lowercased text before the first hyphen, so "de-AT" gives "de", "zh-CN" gives
		// Simplified "zh", and an unlisted "nl-BE" falls back to "en".
		string neutral = culture.Split('-')[0].ToLowerInvariant();
		return All.Any(l => l.Culture == neutral) ? neutral : "en";
	}

	/// <summary>
	/// Compares the whole tag, ignoring case, so "ZH-HANT" is supported but "de-AT" is not.
	/// </summary>
	public static bool Supported(string culture) =>
		All.Any(l => string.Equals(l.Culture, culture, StringComparison.OrdinalIgnoreCase));
}
