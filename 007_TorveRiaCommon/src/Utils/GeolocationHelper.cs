using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.Utils
{
    public class GeolocationHelper
    {
        /// <summary>
        /// Keyed by latitude, longitude and date, so changed coordinates miss the old entries
        /// rather than reuse them. Times are stored in UTC; either value may be null where the sun
        /// does not rise or set.
        /// </summary>
        private static ConcurrentDictionary<string, (DateTime? SunriseLocal, DateTime? SunsetLocal)> SunTimesCache = new ConcurrentDictionary<string, (DateTime? SunriseLocal, DateTime? SunsetLocal)>();
        private static CancellationTokenSource _cancellationTokenSource;
        private static Task _cacheTask;
        private static TimeSpan _timeZoneOffset;
        /// <summary>
        /// The offset is taken once and then reused, so a daylight-saving change after the first
        /// read is not reflected until restart.
        /// </summary>
        private static bool _offsetCalculation = false;

        public static ISettingsService SettingsService { get; set; }

        // Сбрасываем ранее сохранённый кэш времени рассвета и заката и заполняем его заново.
        public static void ClearSunriseSunsetCache()
        {
            // The running fill is cancelled before the clear so it does not keep adding entries
            // while the cache is rebuilt.
            _cancellationTokenSource?.Cancel();
            SunTimesCache.Clear();
            StartCacheInitialization();
        }

        public static string DefaultCity => "Moscow";
        public static string DefaultLatitude => "55.803373"; 
        public static string DefaultLongitude => "37.592486";

        public static double Latitude
        {
            get
            {
                string lat = SettingsService?.LocationLatitude ?? DefaultLatitude;
                // Settings may hold a comma decimal separator, and the invariant parse would
                // reject it.
                lat = lat.Replace(',', '.'); // Принудительная замена запятой на точку для правильного разбора.
                try
                {
                    return double.Parse(lat, CultureInfo.InvariantCulture);
                }
                catch
                {
                    // Any unparsable setting falls back to the default coordinate rather than
                    // throwing.
                    return double.Parse(DefaultLatitude, CultureInfo.InvariantCulture);
                }
            }
        }

        public static double Longitude
        {
            get
            {
                string lon = SettingsService?.LocationLongitude ?? DefaultLongitude;
                lon = lon.Replace(',', '.');
                try
                {
                    return double.Parse(lon, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return double.Parse(DefaultLongitude, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Local time zone offset</summary>
        public static TimeSpan TimeZoneOffset
        {
            get
            {
                if (!_offsetCalculation)
                {
                    // The offset is taken for the current instant, not for the date being asked
                    // about.
                    _timeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                    _offsetCalculation = true;
                }
                return _timeZoneOffset;
            }
        }

        private static string GetCacheKey(DateTime date)
        {
            // The coordinates are formatted with the current culture here, while the key must stay
            // stable for a given location.
            return $"{Latitude}-{Longitude}-{date:yyyy-MM-dd}";
        }

        /// <summary>
        /// Время заката в указанных координатах, смещённое на указанное число минут относительно рассчитанного.
        /// В случае невозможности расчёта, возвращает время, указанное в параметре date.
        /// </summary>
        public static DateTime GetSunset(int offsetMinutes, DateTime date)
        {
            string cacheKey = GetCacheKey(date);

            // An entry whose sunset is null is computed again, because the background fill may
            // have stored only one of the two values.
            if (SunTimesCache.TryGetValue(cacheKey, out var cachedTimes) && cachedTimes.SunsetLocal.HasValue)
            {
                var local = cachedTimes.SunsetLocal.Value;
                local = local.AddMinutes(offsetMinutes);
                return local.Add(TimeZoneInfo.Local.GetUtcOffset(local));
            }

            var t = CalculateSunTime(date, false);

            // Keeps whatever sunrise was already cached. On a miss this is default, so both values
            // are null.
            var sunriseLocal = cachedTimes.SunriseLocal;
            // TryAdd does not replace an existing entry, so a freshly computed sunset is not
            // stored when the key is already present with a null sunset.
            SunTimesCache.TryAdd(cacheKey, (sunriseLocal, t));

            if (t.HasValue)
            {
                // CalculateSunTime returns UTC; the offset and the adjustment in minutes are added
                // to give local time.
                var local = t.Value;
                local = local.AddMinutes(offsetMinutes);
                return local.Add(TimeZoneInfo.Local.GetUtcOffset(local));
            }

            // Polar day or night, or an invalid time: the caller gets the date it passed in,
            // unshifted.
            return date;
        }

        /// <summary>
        /// Время рассвета в указанных координатах, смещённое на указанное число минут относительно рассчитанного.
        /// В случае невозможности расчёта, возвращает время, указанное в параметре date.
        /// </summary>
        public static DateTime GetSunrise(int offsetMinutes, DateTime date)
        {
            string cacheKey = GetCacheKey(date);

            if (SunTimesCache.TryGetValue(cacheKey, out var cachedTimes) && cachedTimes.SunriseLocal.HasValue)
            {
                var local = cachedTimes.SunriseLocal.Value;
                local = local.AddMinutes(offsetMinutes);
                return local.Add(TimeZoneInfo.Local.GetUtcOffset(local));
            }

            var t = CalculateSunTime(date, true);

            var sunsetLocal = cachedTimes.SunsetLocal;
            // Same rule as GetSunset: an existing entry stays as it is.
            SunTimesCache.TryAdd(cacheKey, (t, sunsetLocal));

            if (t.HasValue)
            {
                var local = t.Value;
                local = local.AddMinutes(offsetMinutes);
                return local.Add(TimeZoneInfo.Local.GetUtcOffset(local));
            }

            return date;
        }

        public static void StartCacheInitialization()
        {
            // Waits for any fill still running so two tasks never fill the same cache at once.
            // This blocks the calling thread until the loop reaches its next cancellation check.
            if (_cacheTask != null && !_cacheTask.IsCompleted)
            {
                _cancellationTokenSource?.Cancel();
                try
                {
                    _cacheTask.Wait();
                }
                catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
                {
                }
            }
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;

            _cacheTask = Task.Run(() =>
            {
                var start = DateTime.UtcNow.Date;
                // About 36,525 days of entries in memory for one location.
                var end = start.AddYears(100);
                for (var d = start; d <= end; d = d.AddDays(1))
                {
                    if (token.IsCancellationRequested)
                        break;

                    var cacheKey = GetCacheKey(d);
                    // Days already filled on demand by GetSunrise or GetSunset are skipped.
                    if (!SunTimesCache.ContainsKey(cacheKey))
                    {
                        var sunrise = CalculateSunTime(d, true);
                        var sunset = CalculateSunTime(d, false);
                        SunTimesCache.TryAdd(cacheKey, (sunrise, sunset));
                    }
                }
            }, token);
        }

        /// <summary>
        /// A zenith of 90.8 degrees places sunrise and sunset slightly below the geometric horizon.
        /// The returned time is UTC for the event on the local calendar date of the given date.
        /// </summary>
        private static DateTime? CalculateSunTime(DateTime date, bool sunrise, double zenith = 90.8)
        {
            // 1. Первый этап
            var dayOfYear = date.DayOfYear;
            // The earth turns 15 degrees per hour, so 37.59 degrees of longitude is about 2.51
            // hours.
            var longHour = Longitude / 15; // Конвертация в часы

            // 1.1 Приблизительное время
            var t = sunrise
                ? dayOfYear + (6 - longHour) / 24 // Восход
                : dayOfYear + (18 - longHour) / 24; // Закат

            // 2. Второй этап
            var M = 0.9856 * t - 3.289; // Средняя аномалия Солнца

            // 3. Третий этап
            var Lsun = M + 1.916 * Math.Sin(Math.PI / 180 * M) + 0.02 * Math.Sin(2 * Math.PI / 180 * M) + 282.634; // Истинная долгота Солнца

            // The sin terms can push the value outside 0..360, so it is wrapped back into that
            // range.
            Lsun = NormalizeValue(Lsun, 0, 360); // Нормализация долготы

            // 4. Четвёртый этап
            var RA = 180 / Math.PI * Math.Atan(0.91764 * Math.Tan(Math.PI / 180 * Lsun)); // Прямое восхождение

            // Atan returns -90..90, so it is wrapped into 0..360 before the quadrant step.
            RA = NormalizeValue(RA, 0, 360); // Нормализация RA

            var Lquadrant = Math.Floor(Lsun / 90) * 90; // Вычисление долготы на основе квадрантов
            var RAquadrant = Math.Floor(RA / 90) * 90;

            // Moves the right ascension into the same 90-degree quadrant as the true longitude,
            // which Atan alone cannot tell apart.
            RA = RA + (Lquadrant - RAquadrant); // Применение квадрантов к RA

            RA = RA / 15; // Конвертация в часы

            var SinDec = 0.39782 * Math.Sin(Math.PI / 180 * Lsun); // Склонение солнца
            var CosDec = Math.Cos(Math.Asin(SinDec));

            // 5. Пятый этап
            var cosH = (Math.Cos(Math.PI / 180 * zenith) - SinDec * Math.Sin(Math.PI / 180 * Latitude)) / (CosDec * Math.Cos(Math.PI / 180 * Latitude));
            // The sun never drops to the zenith at this latitude and date (polar day), so there is
            // no sunset or sunrise.
            if (cosH > 1)
            {
                return null;
            }
            // The sun never reaches the zenith (polar night), so there is no time to compute.
            if (cosH < -1)
            {
                return null;
            }

            double H;

            // 6. Шестой этап
            if (sunrise)
            {
                // The sunrise hour angle is measured from the opposite side of the meridian, so it
                // is mirrored across 360 degrees.
                H = 360 - 180 / Math.PI * Math.Acos(cosH);
            }
            else
            {
                H = 180 / Math.PI * Math.Acos(cosH);
            }
            H /= 15;

            // 7. Седьмой этап
            var T = H + RA - 0.06571 * t - 6.622;

            // Local mean time minus the longitude in hours gives UTC, wrapped into 0..24.
            var UT = NormalizeValue(T - longHour, 0, 24);
            var hour = (int)Math.Floor(UT); // Часы;
            var m = (UT - hour) * 60;
            var minute = (int)Math.Floor(m); // Минуты;
            var second = (int)Math.Round((m - minute) * 60); // Секунды.
            // Rounding the seconds can give 60, so the carry goes into the minute and then into
            // the hour.
            if (second >= 60)
            {
                second -= 60;
                minute++;
            }
            if (minute >= 60)
            {
                minute -= 60;
                hour++;
            }
            var dayShift = 0;
            if (hour >= 24)
            {
                // The carry past midnight moves the time onto the next calendar date.
                hour -= 24;
                dayShift++;
            }
            // The local mean time must fall on the given date, so the UTC date moves by a day
            // when the longitude pushes it across midnight.
            if (UT + longHour >= 24)
                dayShift--;
            else if (UT + longHour < 0)
                dayShift++;
            try
            {
                var val = new DateTime(date.Year, date.Month, date.Day,
                    hour,
                    minute,
                    second,
                    DateTimeKind.Utc).AddDays(dayShift);
                return val;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Wraps value into [minValue, maxValue). Each loop adds or subtracts one whole range, so
        /// very large inputs take many passes.
        /// </summary>
        private static double NormalizeValue(double value, double minValue, double maxValue)
        {
            var range = maxValue - minValue;

            while (value < minValue)
            {
                value += range;
            }

            while (value >= maxValue)
            {
                value -= range;
            }
            return value;
        }
    }
}
