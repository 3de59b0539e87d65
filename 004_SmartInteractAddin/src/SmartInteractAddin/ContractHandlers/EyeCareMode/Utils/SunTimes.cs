using System;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// The device's position and the sunrise and sunset it gives for a day. Both coordinates are
    /// 360 until a position has been fetched.
    /// </summary>
    public sealed class SunTimes
    {
        private static readonly Lazy<SunTimes> _instance = new Lazy<SunTimes>(() => new SunTimes());

        /// <summary>
        /// The official zenith of sunrise and sunset, refraction and the sun's radius included.
        /// </summary>
        private const double Zenith = 90.833;

        private SunTimes()
        {
        }

        public static SunTimes Instance => _instance.Value;

        public double MLatitude { get; private set; } = 360;

        public double MLongitude { get; private set; } = 360;

        /// <summary>
        /// Starts fetching the position from the Windows location service and returns at once. On
        /// failure the coordinates keep their last values.
        /// </summary>
        public void GetLatitude()
        {
            Task.Run(async () =>
            {
                try
                {
                    Geoposition position = await new Geolocator().GetGeopositionAsync();
                    MLatitude = position.Coordinate.Latitude;
                    MLongitude = position.Coordinate.Longitude;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Get location failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Sunrise and sunset, in local time, of the day of date at the given place (degrees, north
        /// and east positive). When the sun does not rise or set that day, alwaysDark or
        /// alwaysBright is set, the times are left as they were, and false is returned.
        /// </summary>
        public bool CalculateSunRiseSetTimes(double latitude, double longitude, DateTime date, ref DateTime sunrise, ref DateTime sunset, ref bool alwaysDark, ref bool alwaysBright)
        {
            if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
            {
                throw new ArgumentOutOfRangeException(nameof(latitude), $"No position: {latitude}, {longitude}");
            }
            double? rise = UtcHourOf(true, latitude, longitude, date.DayOfYear, out alwaysDark, out alwaysBright);
            double? set = UtcHourOf(false, latitude, longitude, date.DayOfYear, out alwaysDark, out alwaysBright);
            if (rise == null || set == null)
            {
                return false;
            }
            DateTime day = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc);
            sunrise = day.AddHours(rise.Value).ToLocalTime();
            sunset = day.AddHours(set.Value).ToLocalTime();
            return true;
        }

        /// <summary>
        /// The UTC hour of sunrise or sunset on the given day of the year (the almanac algorithm
        /// of the U.S. Naval Observatory).
        /// </summary>
        private static double? UtcHourOf(bool rise, double latitude, double longitude, int dayOfYear, out bool alwaysDark, out bool alwaysBright)
        {
            alwaysDark = false;
            alwaysBright = false;
            double lngHour = longitude / 15;
            double t = dayOfYear + ((rise ? 6 : 18) - lngHour) / 24;
            double m = 0.9856 * t - 3.289;
            double l = Normalize(m + 1.916 * Sin(m) + 0.020 * Sin(2 * m) + 282.634, 360);
            double ra = Normalize(Degrees(Math.Atan(0.91764 * Tan(l))), 360);
            ra = (ra + Math.Floor(l / 90) * 90 - Math.Floor(ra / 90) * 90) / 15;
            double sinDec = 0.39782 * Sin(l);
            double cosDec = Math.Cos(Math.Asin(sinDec));
            double cosH = (Cos(Zenith) - sinDec * Sin(latitude)) / (cosDec * Cos(latitude));
            if (cosH > 1)
            {
                alwaysDark = true;
                return null;
            }
            if (cosH < -1)
            {
                alwaysBright = true;
                return null;
            }
            double h = (rise ? 360 - Degrees(Math.Acos(cosH)) : Degrees(Math.Acos(cosH))) / 15;
            double localMeanTime = h + ra - 0.06571 * t - 6.622;
            return Normalize(localMeanTime - lngHour, 24);
        }

        private static double Normalize(double value, double range) => ((value % range) + range) % range;

        private static double Degrees(double radians) => radians * 180 / Math.PI;

        private static double Sin(double degrees) => Math.Sin(degrees * Math.PI / 180);

        private static double Cos(double degrees) => Math.Cos(degrees * Math.PI / 180);

        private static double Tan(double degrees) => Math.Tan(degrees * Math.PI / 180);
    }
}
