/*
 * Extracts a latitude/longitude pair from free text by trying three stages in order: map-link
 * patterns, then degree-minute-second notation if a degree sign is present, then plain decimals
 * with optional Latin or Cyrillic hemisphere letters. The text is normalized first so that
 * typographic quotes, degree variants, minus and no-break space match the regexes. The DMS and
 * decimal stages each collect at most two values. TryHemispheres orders the pair by letter and
 * applies signs, and TryPoint rejects out-of-range or NaN values, so a failed stage falls through
 * to the next.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorveRia.Common.Geo
{
	/// <summary>Разбор координат из текста: «lat, lon» / «lat lon», десятичные с N/S/E/W, градусы-минуты-секунды, ссылки OpenStreetMap и Google Maps.</summary>
	public static class GeoPointText
	{
		private static readonly Regex OsmMap = new Regex(@"map=\d+(?:\.\d+)?/(?<lat>-?\d+(?:\.\d+)?)/(?<lon>-?\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
		private static readonly Regex OsmMarker = new Regex(@"mlat=(?<lat>-?\d+(?:\.\d+)?).*?mlon=(?<lon>-?\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
		private static readonly Regex GoogleAt = new Regex(@"@(?<lat>-?\d+(?:\.\d+)?),(?<lon>-?\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
		private static readonly Regex QueryPair = new Regex(@"[?&](?:q|ll|query|center)=(?<lat>-?\d+(?:\.\d+)?)(?:,|%2C)\s*(?<lon>-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// The conditional lets a trailing hemisphere letter match only when no leading one did,
		/// and the lookahead stops a letter that starts a longer word from counting.
		/// </summary>
		private static readonly Regex Dms = new Regex(
			@"(?<h1>[NSEWСЮВЗ])?\s*(?<d>\d+(?:[.,]\d+)?)\s*°\s*(?:(?<m>\d+(?:[.,]\d+)?)\s*'\s*)?(?:(?<s>\d+(?:[.,]\d+)?)\s*""\s*)?(?(h1)|(?<h2>[NSEWСЮВЗ](?![A-Za-zА-Яа-я]))?)",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Besides single letters, Russian abbreviations such as «с. ш.» or «в. д.» are accepted as
		/// trailing hemisphere marks. A leading letter must not follow another letter, so letters
		/// inside words are ignored.
		/// </summary>
		private static readonly Regex Dec = new Regex(
			@"(?<h1>(?<![A-Za-zА-Яа-я])[NSEWСЮВЗ])?\s*(?<v>[-+−]?\d+(?:[.,]\d+)?)\s*(?(h1)|(?<h2>[NSEWСЮВЗ](?![A-Za-zА-Яа-я])|[сю]\.\s*ш\.?|[вз]\.\s*д\.?)?)",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>Пытается извлечь координаты из текста, полученного из буфера обмена.</summary>
		public static bool TryParse(string text, out GeoPoint point)
		{
			point = default(GeoPoint);
			if (string.IsNullOrWhiteSpace(text))
				return false;

			string s = Normalize(text);

			// 1) ссылки: OSM (map=/mlat,mlon), Google (@lat,lon, q|ll|query|center); берём первую осмысленную пару.
			Regex[] linkPatterns = { OsmMarker, OsmMap, GoogleAt, QueryPair };
			for (int r = 0; r < linkPatterns.Length; r++)
			{
				Match lm = linkPatterns[r].Match(s);
				// A pattern whose numbers fail validation does not end the search; the next
				// pattern is tried.
				if (lm.Success && TryPoint(Num(lm.Groups["lat"].Value), Num(lm.Groups["lon"].Value), out point))
					return true;
			}

			// 2) градусы-минуты-секунды (есть знак градуса).
			if (s.Contains('°'))
			{
				var dm = new System.Collections.Generic.List<(double value, char hemi)>();
				foreach (Match m in Dms.Matches(s))
				{
					double v = Num(m.Groups["d"].Value);
					if (m.Groups["m"].Success)
						v += Num(m.Groups["m"].Value) / 60.0;
					if (m.Groups["s"].Success)
						v += Num(m.Groups["s"].Value) / 3600.0;
					char h = Hemisphere(m.Groups["h1"].Success ? m.Groups["h1"].Value : m.Groups["h2"].Value);
					// знак «-» перед числом без полушария делает значение отрицательным
					int minus = m.Groups["d"].Index - 1;
					while (minus >= 0 && s[minus] == ' ')
						minus--;
					if (minus >= 0 && s[minus] == '-' && h == 0)
						v = -v;
					dm.Add((v, h));
					// Only the first two matches count; any later numbers in the text are ignored.
					if (dm.Count == 2)
						break;
				}
				if (dm.Count == 2 && TryHemispheres(dm[0], dm[1], out point))
					return true;
			}

			// 3) десятичные со знаком или с буквой полушария, либо простая пара.
			var decValues = new System.Collections.Generic.List<(double value, char hemi)>();
			foreach (Match m in Dec.Matches(s))
			{
				string vs = m.Groups["v"].Value;
				if (vs.Length == 0)
					continue;
				double v = Num(vs);
				if (double.IsNaN(v))
					continue;
				char h = Hemisphere(m.Groups["h1"].Success ? m.Groups["h1"].Value : m.Groups["h2"].Value);
				decValues.Add((v, h));
				if (decValues.Count == 2)
					break;
			}
			return decValues.Count == 2 && TryHemispheres(decValues[0], decValues[1], out point);
		}

		private static string Normalize(string text)
		{
			// неразрывные пробелы, типографские апострофы/кавычки, варианты знака градуса и минуса приводим к единому виду для регэкспов.
			return text.Trim()
				.Replace('′', '\'').Replace('’', '\'').Replace('‘', '\'')
				.Replace('″', '"').Replace('”', '"').Replace('“', '"').Replace("''", "\"")
				.Replace('º', '°').Replace('˚', '°').Replace('−', '-')
				.Replace('\u00A0', ' ');
		}

		/// <summary>
		/// Example: "37.6 E, 55.7 N" has h1 = 'E', so the pair is swapped to lat 55.7, lon 37.6.
		/// </summary>
		private static bool TryHemispheres((double value, char hemi) a, (double value, char hemi) b, out GeoPoint point)
		{
			double v1 = a.value, v2 = b.value;
			char h1 = a.hemi, h2 = b.hemi;

			// если первым указана долгота (E/W) или вторым — широта (N/S), меняем члены пары местами.
			if (h1 == 'E' || h1 == 'W' || h2 == 'N' || h2 == 'S')
			{
				(v1, v2) = (v2, v1);
				(h1, h2) = (h2, h1);
			}
			// Math.Abs makes "33 S" and "-33 S" both give -33, so the letter overrides any sign.
			if (h1 == 'S') v1 = -Math.Abs(v1);
			if (h2 == 'W') v2 = -Math.Abs(v2);
			return TryPoint(v1, v2, out point);
		}

		private static bool TryPoint(double lat, double lon, out GeoPoint point)
		{
			point = new GeoPoint(lat, lon);
			return point.IsValid;
		}

		/// <summary>Преобразует обозначение полушария из текста в канонический вид: <c>'N'/'S'/'E'/'W'</c>; <c>'\0'</c>, если буквы нет.</summary>
		private static char Hemisphere(string raw)
		{
			if (string.IsNullOrEmpty(raw))
				return '\0';
			// Only the first character is read, so «ю. ш.» maps to 'S' like «Ю».
			switch (char.ToUpperInvariant(raw.Trim()[0]))
			{
				case 'N':
				case 'С':
					return 'N';
				case 'S':
				case 'Ю':
					return 'S';
				case 'E':
				case 'В':
					return 'E';
				case 'W':
				case 'З':
					return 'W';
				default:
					return '\0';
			}
		}

		private static double Num(string raw)
		{
			// A comma becomes the decimal point and '+' is dropped. Unparsable text yields NaN,
			// which IsValid then rejects.
			raw = raw.Replace(',', '.').Replace('+', ' ').Trim();
			return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
		}
	}
}
