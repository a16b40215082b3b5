using System;

namespace TorveRia.Common.Geo
{
	/// <summary>
	/// Положение (азимут/высота) Солнца и Луны и освещённая доля Луны: упрощённые формулы низкой точности, без внешних зависимостей.
	/// </summary>
	public static class SunMoonPosition
	{
		private const double Deg = Math.PI / 180.0;

		/// <summary>Дни с эпохи J2000 (12:00 UTC 1 января 2000) до <paramref name="utc"/>.</summary>
		public static double DaysSinceJ2000(DateTime utc)
		{
			// Unspecified is treated as UTC; only Local is converted.
			if (utc.Kind == DateTimeKind.Local)
				utc = utc.ToUniversalTime();
			var j2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
			return (utc - j2000).TotalDays;
		}

		/// <summary>Азимут (градусы от севера по часовой) и высота (градусы) Солнца по времени и наблюдателю.</summary>
		public static (double Azimuth, double Elevation) Sun(DateTime utc, double latitude, double longitude)
		{
			double d = DaysSinceJ2000(utc);
			(double ra, double dec) = SunEquatorial(d, out _);
			return Horizontal(d, ra, dec, latitude, longitude);
		}

		/// <summary>Азимут/высота Луны и видимая доля диска освещённой <c>Illumination</c> ∈ [0..1] (0 — новолуние, 1 — полнолуние).</summary>
		public static (double Azimuth, double Elevation, double Illumination) Moon(DateTime utc, double latitude, double longitude)
		{
			double d = DaysSinceJ2000(utc);
			SunEquatorial(d, out double lonSun);
			double l0 = 218.316 + 13.176396 * d; // средняя долгота Луны
			double mM = 134.963 + 13.064993 * d; // средняя аномалия Луны
			double d0 = 93.272 + 13.229350 * d;  // аргумент широты Луны
			double lon = l0 + 6.289 * Math.Sin(mM * Deg);
			double lat = 5.128 * Math.Sin(d0 * Deg);
			double eps = (23.439 - 0.00000036 * d) * Deg;
			double lonR = lon * Deg;
			double latR = lat * Deg;
			// This uses the standard ecliptic-to-equatorial conversion with the ecliptic latitude
			// term. The result is in radians in (-π, π].
			double ra = Math.Atan2(Math.Sin(lonR) * Math.Cos(eps) - Math.Tan(latR) * Math.Sin(eps), Math.Cos(lonR));
			double dec = Math.Asin(Math.Sin(latR) * Math.Cos(eps) + Math.Cos(latR) * Math.Sin(eps) * Math.Sin(lonR));
			// Cosine of the Sun–Moon angular distance. The illuminated fraction is (1 − cos)/2, so
			// 0 means new moon and 1 means full moon.
			double elongation = Math.Cos(latR) * Math.Cos((lon - lonSun) * Deg);
			double illumination = Math.Clamp((1.0 - elongation) / 2.0, 0.0, 1.0);
			(double az, double el) = Horizontal(d, ra, dec, latitude, longitude);
			return (az, el, illumination);
		}

		/// <summary>Местное звездное время (градусы, 0..360).</summary>
		public static double LocalSiderealDegrees(DateTime utc, double longitude)
		{
			// C# % keeps the sign of the dividend, so dates before J2000 can give a negative
			// remainder, which is shifted up by 360.
			double gmst = (280.46061837 + 360.98564736629 * DaysSinceJ2000(utc) + longitude) % 360.0;
			return gmst < 0 ? gmst + 360.0 : gmst;
		}

		/// <summary>Элонгация Луны: угол Солнце–Земля–Луна, градусы в [0..360): 0 = новая луна, 90 = первая четверть, 180 = полнолуние, 270 = последняя четверть.</summary>
		public static double MoonElongation(DateTime utc)
		{
			double d = DaysSinceJ2000(utc);
			SunEquatorial(d, out double lonSun);
			double l0 = 218.316 + 13.176396 * d;
			double mM = 134.963 + 13.064993 * d;
			double lon = l0 + 6.289 * Math.Sin(mM * Deg);
			// The longitudes grow without bound over time, so the difference is reduced modulo 360
			// here.
			double elongation = (lon - lonSun) % 360.0;
			return elongation < 0 ? elongation + 360.0 : elongation;
		}

		/// <summary>Экваториальные координаты Солнца; попутно отдаёт эклиптическую долготу (нужна для элонгации Луны).</summary>
		private static (double rightAscension, double declination) SunEquatorial(double d, out double eclipticLongitude)
		{
			double mS = (357.529 + 0.98560028 * d) * Deg;
			// The mean longitude is not reduced to [0, 360). That is fine for the trigonometry,
			// but callers of eclipticLongitude must normalize it themselves.
			double lon = 280.459 + 0.98564736 * d + 1.915 * Math.Sin(mS) + 0.020 * Math.Sin(2 * mS);
			eclipticLongitude = lon;
			double eps = (23.439 - 0.00000036 * d) * Deg;
			double lonR = lon * Deg;
			double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(lonR), Math.Cos(lonR));
			double dec = Math.Asin(Math.Sin(eps) * Math.Sin(lonR));
			return (ra, dec);
		}

		/// <summary>Часовой угол + azimuth/altitude для наблюдателя на поверхности.</summary>
		private static (double Azimuth, double Elevation) Horizontal(double d, double ra, double dec, double latitude, double longitude)
		{
			double gmst = 280.46061837 + 360.98564736629 * d + longitude;
			// Hour angle in radians: local sidereal angle minus right ascension. It is left
			// unnormalized because only sin and cos are taken of it.
			double lst = gmst * Deg - ra;
			double phi = Math.Clamp(latitude, -90.0, 90.0) * Deg;
			// The argument is clamped to [-1, 1] so rounding cannot push Asin out of its domain
			// and return NaN.
			double h = Math.Asin(Math.Clamp(Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(lst), -1.0, 1.0));
			double y = -Math.Cos(dec) * Math.Sin(lst);
			double x = Math.Sin(dec) * Math.Cos(phi) - Math.Cos(dec) * Math.Cos(lst) * Math.Sin(phi);
			// Atan2 gives (-180, 180] measured from north toward east. Negative values are shifted
			// so the azimuth lies in [0, 360).
			double az = Math.Atan2(y, x) / Deg;
			if (az < 0) az += 360;
			return (az, h / Deg);
		}
	}
}
