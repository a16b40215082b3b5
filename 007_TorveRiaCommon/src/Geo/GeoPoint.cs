namespace TorveRia.Common.Geo
{
	/// <summary>
	/// Географическая точка (WGS-84). <paramref name="Latitude"/> в градусах [-90..90], <paramref name="Longitude"/> в градусах [-180..180].
	/// </summary>
	public readonly record struct GeoPoint(double Latitude, double Longitude)
	{
		/// <summary>Широта и долгота не NaN и укладываются в допустимые границы.</summary>
		public bool IsValid
			=> !double.IsNaN(Latitude) && !double.IsNaN(Longitude)
			   && Latitude >= -90 && Latitude <= 90
			   && Longitude >= -180 && Longitude <= 180;
	}

	/// <summary>Прямоугольник по широте и долготе (градусы).</summary>
	public readonly record struct GeoBounds(double South, double West, double North, double East)
	{
		/// <summary>
		/// Longitude is compared directly, so a box whose West is below -180 or whose East is above
		/// 180 will not contain points that wrap around the antimeridian.
		/// </summary>
		public bool Contains(double lat, double lon) => lat >= South && lat <= North && lon >= West && lon <= East;
	}
}
