using System;

namespace TorveRia.Common.Geo
{
	/// <summary>
	/// Локальная плоская проекция вокруг центральной точки.
	/// Координаты: метры на восток (X) и север (Y) от центра, повёрнутые на <see cref="RotationDegrees"/>.
	/// </summary>
	public sealed class GeoProjection
	{
		/// <summary>
		/// This is the equatorial radius, used as a sphere. Distances are a small-area
		/// approximation, not ellipsoidal.
		/// </summary>
		public const double EarthRadius = 6378137.0;

		private readonly double _cosLat;
		private readonly double _cosRot;
		private readonly double _sinRot;

		public GeoProjection(GeoPoint center, double rotationDegrees = 0)
		{
			Center = center;
			RotationDegrees = rotationDegrees;
			_cosLat = Math.Cos(center.Latitude * Math.PI / 180.0);
			// Near a pole cos(lat) goes to 0. Clamping it avoids division by zero in ToGeo, at the
			// cost of large east distortion there.
			if (_cosLat < 1e-6)
				_cosLat = 1e-6;
			double rot = rotationDegrees * Math.PI / 180.0;
			_cosRot = Math.Cos(rot);
			_sinRot = Math.Sin(rot);
		}

		public GeoPoint Center { get; }
		public double RotationDegrees { get; }

		/// <summary>Географическая точка в локальные метры (X на восток, Y на север от <see cref="Center"/>).</summary>
		public (double X, double Y) ToMeters(double latitude, double longitude)
		{
			double dLon = longitude - Center.Longitude;
			// The longitude difference is wrapped into [-180, 180] so a centre at 179 and a point
			// at -179 come out 2° apart, not 358°.
			if (dLon > 180) dLon -= 360;
			else if (dLon < -180) dLon += 360;
			double ex = EarthRadius * (dLon * Math.PI / 180.0) * _cosLat;
			double ny = EarthRadius * ((latitude - Center.Latitude) * Math.PI / 180.0);
			// The east/north offsets are rotated by RotationDegrees (counter-clockwise for
			// positive angles). ToGeo applies the transpose, which makes the two functions
			// inverses of each other.
			return (ex * _cosRot - ny * _sinRot, ex * _sinRot + ny * _cosRot);
		}

		/// <summary>Локальные метры от <see cref="Center"/> в географические координаты.</summary>
		public GeoPoint ToGeo(double x, double y)
		{
			double ex = x * _cosRot + y * _sinRot;
			double ny = -x * _sinRot + y * _cosRot;
			double lat = Center.Latitude + ny / EarthRadius * 180.0 / Math.PI;
			// No longitude wrap is applied, so the result can exceed ±180 and then fail IsValid.
			double lon = Center.Longitude + ex / (EarthRadius * _cosLat) * 180.0 / Math.PI;
			return new GeoPoint(lat, lon);
		}

		/// <summary>Прямоугольник вокруг <paramref name="center"/> с половиной стороны <paramref name="radiusMeters"/> метров.</summary>
		public static GeoBounds BoundsAround(GeoPoint center, double radiusMeters)
		{
			double cosLat = Math.Max(1e-6, Math.Cos(center.Latitude * Math.PI / 180.0));
			double dLat = radiusMeters / EarthRadius * 180.0 / Math.PI;
			// Example: 1000 m at lat 60 gives dLat ≈ 0.00898° and dLon ≈ 0.01797°, because cos 60
			// = 0.5 doubles the degree span.
			double dLon = radiusMeters / (EarthRadius * cosLat) * 180.0 / Math.PI;
			// Latitude is clamped to the poles, but longitude is not wrapped and may leave [-180,
			// 180].
			return new GeoBounds(
				Math.Max(-90.0, center.Latitude - dLat),
				center.Longitude - dLon,
				Math.Min(90.0, center.Latitude + dLat),
				center.Longitude + dLon);
		}
	}
}
