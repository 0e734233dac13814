using System;
using System.Xml;
using LE.Model;

namespace LE2.Model
{
    /// <summary>
    /// The show's date and time: the computer's clock shifted by AddedMinutes (to try a show at another hour), and the
    /// day's sunrise and sunset at the venue's latitude and longitude, each moved by its offset in minutes.
    /// </summary>
    public class DateTimeManager
    {
        public SubsystemStatus Status { get; } = new SubsystemStatus();

        public double Latitude { get; set; } = 45.5081;
        public double Longitude { get; set; } = -73.5550;
        public int MinutesOffsetToSunrise { get; set; }
        public int MinutesOffsetToSunset { get; set; }
        /// <summary>Time shift (not saved: it is for trying things out).</summary>
        public int AddedMinutes { get; set; }

        /// <summary>
        /// Shifted by AddedMinutes, so the shift can move the date into another day.
        /// </summary>
        public DateTime DateTime { get { return System.DateTime.Now.AddMinutes(AddedMinutes); } }

        /// <summary>Sunrise and sunset (local time, offsets added) of the day of DateTime. Throws where the sun doesn't rise or set that day.</summary>
        public void computeTodaySunRiseAndSunSet(out DateTime sunRise, out DateTime sunSet)
        {
            // Uses the shifted clock, so an AddedMinutes going past midnight gives the next day's
            // times.
            DateTime day = DateTime.Date;
            sunRise = day.AddHours(sunTime(day, true)).AddMinutes(MinutesOffsetToSunrise);
            sunSet = day.AddHours(sunTime(day, false)).AddMinutes(MinutesOffsetToSunset);
        }

        /// <summary>Local hour of sunrise or sunset (the almanac algorithm, zenith 90°50').</summary>
        private double sunTime(DateTime day, bool rise)
        {
            const double rad = Math.PI / 180;
            // 15° of longitude per hour. For example, -73.555 gives about -4.90 hours.
            double lngHour = Longitude / 15;
            // Approximate day of the event: 6 h is used as a first guess for sunrise and 18 h for
            // sunset.
            double t = day.DayOfYear + ((rise ? 6 : 18) - lngHour) / 24;
            double m = 0.9856 * t - 3.289;
            double l = mod(m + 1.916 * Math.Sin(m * rad) + 0.020 * Math.Sin(2 * m * rad) + 282.634, 360);
            double ra = mod(Math.Atan(0.91764 * Math.Tan(l * rad)) / rad, 360);
            ra = (ra + Math.Floor(l / 90) * 90 - Math.Floor(ra / 90) * 90) / 15;
            double sinDec = 0.39782 * Math.Sin(l * rad);
            double cosDec = Math.Cos(Math.Asin(sinDec));
            double cosH = (Math.Cos(90.833 * rad) - sinDec * Math.Sin(Latitude * rad)) / (cosDec * Math.Cos(Latitude * rad));
            // cosH above 1 means the sun stays below the horizon all day, and below -1 means it
            // stays above.
            if (cosH > 1 || cosH < -1) throw new InvalidOperationException(cosH > 1 ? "The sun doesn't rise that day." : "The sun doesn't set that day.");
            double h = (rise ? 360 - Math.Acos(cosH) / rad : Math.Acos(cosH) / rad) / 15;
            double ut = mod(h + ra - 0.06571 * t - 6.622 - lngHour, 24);
            // The UTC offset is taken at noon of that day, so the daytime offset of that day is
            // used.
            double local = ut + TimeZoneInfo.Local.GetUtcOffset(day.AddHours(12)).TotalHours;
            return mod(local, 24);
        }

        /// <summary>
        /// Floor-based modulo, always in [0, m) for positive m. mod(-1, 24) is 23, where % would
        /// give -1.
        /// </summary>
        private static double mod(double v, double m) { return v - Math.Floor(v / m) * m; }

        /// <summary>
        /// Only the offsets are cleared; the location is kept.
        /// </summary>
        public void reset()
        {
            MinutesOffsetToSunrise = 0;
            MinutesOffsetToSunset = 0;
        }

        public void save(XmlNode node)
        {
            node.setChildValue("latitude", Latitude);
            node.setChildValue("longitude", Longitude);
            node.setChildValue("sunriseOffset", MinutesOffsetToSunrise);
            node.setChildValue("sunsetOffset", MinutesOffsetToSunset);
        }

        public void load(XmlNode node)
        {
            // Missing coordinates keep the current values, and missing offsets become 0.
            Latitude = node.getOptionalChildAsDouble("latitude", Latitude);
            Longitude = node.getOptionalChildAsDouble("longitude", Longitude);
            MinutesOffsetToSunrise = node.getOptionalChildAsInt("sunriseOffset", 0);
            MinutesOffsetToSunset = node.getOptionalChildAsInt("sunsetOffset", 0);
        }
    }
}
