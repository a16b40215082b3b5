/*
 * Maps a Windows time zone to a latitude and longitude pair. Resolve turns a zone ID into a
 * TimeZoneInfo and falls back to the machine's local zone. For then looks up the zone's Id in the
 * Places table, whose comparer ignores case; for a zone missing from the table, it derives a
 * longitude from the zone's standard UTC offset and uses a fixed latitude. IsKnown runs the same
 * table lookup on a bare ID string. No state here changes: the table is built once by the static
 * initializer and only read afterwards.
 */
using System;
using System.Collections.Generic;

namespace TorveRia.Common.Geo
{
    /// <summary>
    /// Representative city coordinates for every time zone Windows knows about.
    ///
    /// A real place sharing the machine's time zone is used as a stand-in, whose
    /// solar day is close enough for sunrise and sunset times.
    /// </summary>
    public static class TimeZonePlaces
    {
        /// <summary>
        /// Latitude used when no place is known for a zone.
        /// </summary>
        public const double FallbackLatitude = 45.0;

        /// <summary>
        /// True when TorveRia has hand-picked coordinates for the zone.
        /// </summary>
        public static bool IsKnown(string zoneId)
        {
            // The null check is needed because Dictionary.ContainsKey throws ArgumentNullException
            // on a null key. Matching ignores case, so "utc" and "UTC" both return true. An empty
            // string or an ID missing from the table returns false, even when Windows itself knows
            // that zone.
            return zoneId != null && Places.ContainsKey(zoneId);
        }

        /// <summary>
        /// Best guess at a geographic location for the time zone.
        /// </summary>
        public static (double Latitude, double Longitude) For(TimeZoneInfo zone)
        {
            // A null zone gets FallbackLatitude on the prime meridian, (45.0, 0.0). This way the
            // method returns a usable pair for every input instead of throwing.
            if (zone == null)
            {
                return (FallbackLatitude, 0.0);
            }

            // The lookup uses the zone's Id with the OrdinalIgnoreCase comparer, so an Id that
            // differs only in case still matches. A hit is returned exactly as stored, and
            // BaseUtcOffset is never consulted for listed zones. Their coordinates therefore do
            // not depend on the offset data installed on the machine.
            if (Places.TryGetValue(zone.Id, out (double Latitude, double Longitude) place))
            {
                return place;
            }

            // The Earth turns 15 degrees of longitude per hour. Multiplying the standard offset in
            // hours by 15 gives the meridian whose solar noon matches the zone's clock noon.
            // BaseUtcOffset excludes daylight saving, so the result does not shift between
            // seasons. Examples: -05:00 gives -75.0, +05:30 gives 82.5, and +05:45 gives 86.25.
            double longitude = zone.BaseUtcOffset.TotalHours * 15.0;

            // Offsets past twelve hours overshoot the antimeridian. +13:00 gives 195, which wraps
            // to -165, and +14:00 gives 210, which wraps to -150. TimeZoneInfo keeps base offsets
            // within fourteen hours, so a single subtraction of a full turn brings the value back
            // inside the -180 to 180 range.
            if (longitude > 180)
            {
                longitude -= 360;
            }

            // This is the mirror case for western offsets: -13:00 would give -195, which wraps to
            // 165. An offset of exactly twelve hours either way stays at 180 or -180, because both
            // comparisons are strict.
            if (longitude < -180)
            {
                longitude += 360;
            }

            // The offset says nothing about north-south position. Every unlisted zone therefore
            // shares FallbackLatitude, whatever its longitude.
            return (FallbackLatitude, longitude);
        }

        /// <summary>
        /// System time zone for <c>zoneId</c>, or the local zone if it is unknown.
        /// </summary>
        public static TimeZoneInfo Resolve(string zoneId)
        {
            // Null and empty IDs skip the system lookup and go straight to the local zone.
            // FindSystemTimeZoneById would throw ArgumentNullException on null.
            if (!string.IsNullOrEmpty(zoneId))
            {
                try
                {
                    // FindSystemTimeZoneById throws TimeZoneNotFoundException for an ID this
                    // machine does not have, and InvalidTimeZoneException when the stored zone
                    // data is invalid. Only those two are caught below; any other exception
                    // reaches the caller.
                    return TimeZoneInfo.FindSystemTimeZoneById(zoneId);
                }
                catch (TimeZoneNotFoundException)
                {
                    // Fall through to the local zone.
                }
                catch (InvalidTimeZoneException)
                {
                    // Fall through to the local zone.
                }
            }

            // Reached for a null, empty, unknown or invalid ID, so Resolve never returns null.
            // Because of this fallback, IsKnown(id) can be false while For(Resolve(id)) still
            // returns a table entry, namely the local zone's. The same bad ID can also resolve
            // differently on machines set to different zones.
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// Keyed by the Windows time zone ID.
        /// </summary>
        private static readonly Dictionary<string, (double Latitude, double Longitude)> Places =
            new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase)
        {
            {"Dateline Standard Time",               (0.20, -176.50)},
            {"UTC-11",                               (-14.27, -170.70)},
            {"Aleutian Standard Time",               (51.88, -176.66)},
            {"Hawaiian Standard Time",               (21.31, -157.86)},
            {"Marquesas Standard Time",              (-9.00, -139.50)},
            {"Alaskan Standard Time",                (61.22, -149.90)},
            {"UTC-09",                               (-23.10, -134.97)},
            {"Pacific Standard Time (Mexico)",       (32.51, -117.04)},
            {"UTC-08",                               (-25.07, -130.10)},
            {"Pacific Standard Time",                (34.05, -118.24)},

            {"US Mountain Standard Time",            (33.45, -112.07)},
            {"Mountain Standard Time (Mexico)",      (23.25, -106.41)},
            {"Mountain Standard Time",               (39.74, -104.99)},
            {"Yukon Standard Time",                  (60.72, -135.06)},

            {"Central America Standard Time",        (14.63, -90.51)},
            {"Central Standard Time",                (41.88, -87.63)},
            {"Easter Island Standard Time",          (-27.11, -109.35)},
            {"Central Standard Time (Mexico)",       (19.43, -99.13)},
            {"Canada Central Standard Time",         (50.45, -104.61)},

            {"SA Pacific Standard Time",             (4.71, -74.07)},
            {"Eastern Standard Time (Mexico)",       (21.16, -86.85)},
            {"Eastern Standard Time",                (40.71, -74.01)},
            {"Haiti Standard Time",                  (18.54, -72.34)},
            {"Cuba Standard Time",                   (23.11, -82.37)},
            {"US Eastern Standard Time",             (39.77, -86.16)},
            {"Turks And Caicos Standard Time",       (21.46, -71.14)},
            {"Paraguay Standard Time",               (-25.26, -57.58)},
            {"Atlantic Standard Time",               (44.65, -63.58)},
            {"Venezuela Standard Time",              (10.48, -66.90)},
            {"Central Brazilian Standard Time",      (-15.60, -56.10)},
            {"SA Western Standard Time",             (-16.50, -68.15)},
            {"Pacific SA Standard Time",             (-33.45, -70.67)},
            {"Newfoundland Standard Time",           (47.56, -52.71)},
            {"Tocantins Standard Time",              (-7.19, -48.21)},
            {"E. South America Standard Time",       (-23.55, -46.63)},
            {"SA Eastern Standard Time",             (4.92, -52.31)},
            {"Argentina Standard Time",              (-34.60, -58.38)},
            {"Greenland Standard Time",              (64.18, -51.72)},
            {"Montevideo Standard Time",             (-34.90, -56.16)},
            {"Magallanes Standard Time",             (-53.16, -70.91)},
            {"Saint Pierre Standard Time",           (46.78, -56.18)},
            {"Bahia Standard Time",                  (-12.97, -38.50)},
            {"UTC-02",                               (-54.28, -36.51)},
            {"Mid-Atlantic Standard Time",           (-3.85, -32.42)},
            {"Azores Standard Time",                 (37.74, -25.67)},
            {"Cape Verde Standard Time",             (14.93, -23.51)},

            {"UTC",                                  (51.48, 0.00)},
            {"GMT Standard Time",                    (51.51, -0.13)},
            {"Greenwich Standard Time",              (64.15, -21.94)},
            {"Sao Tome Standard Time",               (0.34, 6.73)},
            {"Morocco Standard Time",                (33.57, -7.59)},
            {"W. Europe Standard Time",              (52.52, 13.40)},
            {"Central Europe Standard Time",         (47.50, 19.04)},
            {"Romance Standard Time",                (48.86, 2.35)},
            {"Central European Standard Time",       (52.23, 21.01)},
            {"W. Central Africa Standard Time",      (6.52, 3.38)},
            {"Jordan Standard Time",                 (31.95, 35.93)},
            {"GTB Standard Time",                    (44.43, 26.10)},
            {"Middle East Standard Time",            (33.89, 35.50)},
            {"Egypt Standard Time",                  (30.04, 31.24)},
            {"E. Europe Standard Time",              (47.01, 28.86)},
            {"Syria Standard Time",                  (33.51, 36.29)},
            {"West Bank Standard Time",              (31.50, 34.47)},
            {"South Africa Standard Time",           (-26.20, 28.05)},
            {"FLE Standard Time",                    (50.45, 30.52)},
            {"Israel Standard Time",                 (31.77, 35.21)},
            {"South Sudan Standard Time",            (4.85, 31.58)},
            {"Kaliningrad Standard Time",            (54.71, 20.51)},
            {"Sudan Standard Time",                  (15.50, 32.56)},
            {"Libya Standard Time",                  (32.89, 13.19)},
            {"Namibia Standard Time",                (-22.56, 17.07)},
            {"Arabic Standard Time",                 (33.31, 44.36)},
            {"Turkey Standard Time",                 (41.01, 28.98)},
            {"Arab Standard Time",                   (24.71, 46.68)},
            {"Belarus Standard Time",                (53.90, 27.56)},
            {"Russian Standard Time",                (55.76, 37.62)},
            {"E. Africa Standard Time",              (-1.29, 36.82)},
            {"Volgograd Standard Time",              (48.71, 44.51)},
            {"Iran Standard Time",                   (35.69, 51.39)},
            {"Arabian Standard Time",                (25.20, 55.27)},
            {"Astrakhan Standard Time",              (46.35, 48.04)},
            {"Azerbaijan Standard Time",             (40.41, 49.87)},
            {"Russia Time Zone 3",                   (53.20, 50.15)},
            {"Mauritius Standard Time",              (-20.16, 57.50)},
            {"Saratov Standard Time",                (51.53, 46.03)},
            {"Georgian Standard Time",               (41.72, 44.79)},
            {"Caucasus Standard Time",               (40.18, 44.51)},
            {"Afghanistan Standard Time",            (34.56, 69.21)},
            {"West Asia Standard Time",              (41.30, 69.24)},
            {"Ekaterinburg Standard Time",           (56.84, 60.61)},
            {"Pakistan Standard Time",               (24.86, 67.01)},
            {"Qyzylorda Standard Time",              (44.85, 65.51)},
            {"India Standard Time",                  (28.61, 77.21)},
            {"Sri Lanka Standard Time",              (6.93, 79.86)},
            {"Nepal Standard Time",                  (27.72, 85.32)},
            {"Central Asia Standard Time",           (43.24, 76.89)},
            {"Bangladesh Standard Time",             (23.81, 90.41)},
            {"Omsk Standard Time",                   (54.99, 73.37)},
            {"Myanmar Standard Time",                (16.84, 96.17)},
            {"SE Asia Standard Time",                (13.76, 100.50)},
            {"Altai Standard Time",                  (53.35, 83.78)},
            {"W. Mongolia Standard Time",            (48.01, 91.64)},
            {"North Asia Standard Time",             (56.01, 92.89)},
            {"N. Central Asia Standard Time",        (55.01, 82.93)},
            {"Tomsk Standard Time",                  (56.48, 84.95)},
            {"China Standard Time",                  (39.90, 116.40)},
            {"North Asia East Standard Time",        (52.29, 104.28)},
            {"Singapore Standard Time",              (1.35, 103.82)},
            {"W. Australia Standard Time",           (-31.95, 115.86)},
            {"Taipei Standard Time",                 (25.03, 121.57)},
            {"Ulaanbaatar Standard Time",            (47.89, 106.91)},
            {"Aus Central W. Standard Time",         (-31.68, 128.88)},
            {"Transbaikal Standard Time",            (52.03, 113.50)},
            {"Tokyo Standard Time",                  (35.68, 139.69)},
            {"North Korea Standard Time",            (39.04, 125.76)},
            {"Korea Standard Time",                  (37.57, 126.98)},
            {"Yakutsk Standard Time",                (62.03, 129.73)},
            {"Cen. Australia Standard Time",         (-34.93, 138.60)},
            {"AUS Central Standard Time",            (-12.46, 130.84)},
            {"E. Australia Standard Time",           (-27.47, 153.03)},
            {"AUS Eastern Standard Time",            (-33.87, 151.21)},
            {"West Pacific Standard Time",           (-9.44, 147.18)},
            {"Tasmania Standard Time",               (-42.88, 147.33)},
            {"Vladivostok Standard Time",            (43.12, 131.89)},
            {"Lord Howe Standard Time",              (-31.55, 159.08)},
            {"Bougainville Standard Time",           (-6.23, 155.57)},
            {"Russia Time Zone 10",                  (67.46, 153.71)},
            {"Magadan Standard Time",                (59.56, 150.80)},
            {"Norfolk Standard Time",                (-29.03, 167.95)},
            {"Sakhalin Standard Time",               (46.96, 142.73)},
            {"Central Pacific Standard Time",        (-9.43, 159.95)},
            {"Russia Time Zone 11",                  (53.04, 158.65)},
            {"New Zealand Standard Time",            (-36.85, 174.76)},
            {"UTC+12",                               (1.45, 173.00)},
            {"Fiji Standard Time",                   (-18.14, 178.44)},
            {"Kamchatka Standard Time",              (53.04, 158.65)},
            {"Chatham Islands Standard Time",        (-43.95, -176.55)},
            {"UTC+13",                               (-9.38, -171.25)},
            {"Tonga Standard Time",                  (-21.14, -175.20)},
            {"Samoa Standard Time",                  (-13.83, -171.76)},
            {"Line Islands Standard Time",           (1.87, -157.43)}
        };
    }
}
