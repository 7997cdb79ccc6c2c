/*
 * Holds one price bar with millisecond Unix open and close stamps, and maps exchange interval
 * codes to their length in milliseconds through a case-sensitive switch, with the codes also
 * listed from shortest to longest.
 */
using System;

namespace BingXTrader
{
    public class Candle
    {
        public long OpenTime { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
        public long CloseTime { get; set; }

        /// <summary>
        /// FromUnixTimeMilliseconds gives a zero offset, so both properties carry UTC clock time
        /// with an Unspecified kind; 60000 becomes one minute past the Unix epoch.
        /// </summary>
        public DateTime OpenDateTime => DateTimeOffset.FromUnixTimeMilliseconds(OpenTime).DateTime;
        public DateTime CloseDateTime => DateTimeOffset.FromUnixTimeMilliseconds(CloseTime).DateTime;
    }

    public static class Timeframes
    {
        public const string OneMinute = "1m";
        public const string ThreeMinutes = "3m";
        public const string FiveMinutes = "5m";
        public const string FifteenMinutes = "15m";
        public const string ThirtyMinutes = "30m";
        public const string OneHour = "1h";
        public const string TwoHours = "2h";
        public const string FourHours = "4h";
        public const string SixHours = "6h";
        public const string EightHours = "8h";
        public const string TwelveHours = "12h";
        public const string OneDay = "1d";
        public const string ThreeDays = "3d";
        public const string OneWeek = "1w";
        public const string OneMonth = "1M";

        /// <summary>
        /// Case matters, so "1m" is 60,000 and "1M" is 2,592,000,000; any other string, null
        /// included, falls to the discard arm and returns 0 rather than throwing. The month arm
        /// uses 30L because that product exceeds the int range, while every other product, up to a
        /// week's 604,800,000, fits in int.
        /// </summary>
        public static long GetMilliseconds(string timeframe) => timeframe switch
        {
            OneMinute => 60 * 1000,
            ThreeMinutes => 3 * 60 * 1000,
            FiveMinutes => 5 * 60 * 1000,
            FifteenMinutes => 15 * 60 * 1000,
            ThirtyMinutes => 30 * 60 * 1000,
            OneHour => 60 * 60 * 1000,
            TwoHours => 2 * 60 * 60 * 1000,
            FourHours => 4 * 60 * 60 * 1000,
            SixHours => 6 * 60 * 60 * 1000,
            EightHours => 8 * 60 * 60 * 1000,
            TwelveHours => 12 * 60 * 60 * 1000,
            OneDay => 24 * 60 * 60 * 1000,
            ThreeDays => 3 * 24 * 60 * 60 * 1000,
            OneWeek => 7 * 24 * 60 * 60 * 1000,
            OneMonth => 30L * 24 * 60 * 60 * 1000,
            _ => 0
        };

        /// <summary>
        /// Same order as the constants, shortest interval first.
        /// </summary>
        public static readonly string[] AllTimeframes =
        {
            OneMinute, ThreeMinutes, FiveMinutes, FifteenMinutes, ThirtyMinutes,
            OneHour, TwoHours, FourHours, SixHours, EightHours, TwelveHours,
            OneDay, ThreeDays, OneWeek, OneMonth
        };
    }
}
