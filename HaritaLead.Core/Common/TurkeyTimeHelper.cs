/*
 * Shared tr-TR culture and Istanbul time zone. UTC timestamps are converted to Istanbul time and
 * rendered as dates, relative times, ratings and counts in Turkish formats.
 */
using System.Globalization;

namespace HaritaLead.Core.Common;

public static class TurkeyTimeHelper
{
    public static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    private static readonly TimeZoneInfo IstanbulZone = ResolveIstanbulZone();

    /// <summary>
    /// Tries the IANA id first, then the Windows id, then a fixed UTC+3 zone with no daylight
    /// rules. The first lookup catches only TimeZoneNotFoundException, so any other error there
    /// escapes static initialisation.
    /// </summary>
    private static TimeZoneInfo ResolveIstanbulZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        }
        catch (TimeZoneNotFoundException)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            }
            catch
            {
                return TimeZoneInfo.CreateCustomTimeZone(
                    "TRT",
                    TimeSpan.FromHours(3),
                    "Turkey Time",
                    "Turkey Time");
            }
        }
    }

    public static DateTime ToIstanbulTime(DateTime utcDateTime)
    {
        // Local or Unspecified values are relabelled as UTC without shifting the clock value, so
        // they are treated as if already UTC.
        var source = utcDateTime.Kind == DateTimeKind.Utc ? utcDateTime : DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(source, IstanbulZone);
    }

    public static string FormatDateTime(DateTime utcDateTime, string format = "dd.MM.yyyy HH:mm")
    {
        return ToIstanbulTime(utcDateTime).ToString(format, TrCulture);
    }

    public static string FormatDate(DateTime utcDateTime)
    {
        return ToIstanbulTime(utcDateTime).ToString("dd.MM.yyyy", TrCulture);
    }

    public static string FormatRating(decimal? rating)
    {
        if (rating is null)
        {
            return "-";
        }

        // Rounds to one decimal and uses the Turkish comma, so 4.5 gives "4,5".
        return rating.Value.ToString("0.0", TrCulture);
    }

    public static string FormatCount(int count)
    {
        // tr-TR groups thousands with dots: 12345 gives "12.345".
        return count.ToString("N0", TrCulture);
    }

    public static string FormatRelativeTurkish(DateTime utcDateTime, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        // Future times give a negative difference and fall into the "Az önce" case.
        var diff = now - utcDateTime;

        if (diff.TotalSeconds < 10)
        {
            return "Az önce";
        }

        if (diff.TotalSeconds < 60)
        {
            return $"{(int)diff.TotalSeconds} sn önce";
        }

        if (diff.TotalMinutes < 60)
        {
            // The casts truncate, so a 90-second difference gives "1 dk önce".
            return $"{(int)diff.TotalMinutes} dk önce";
        }

        if (diff.TotalHours < 24)
        {
            return $"{(int)diff.TotalHours} sa önce";
        }

        // From 24 hours on, the absolute Istanbul time is shown instead of a relative one.
        return FormatDateTime(utcDateTime, "dd.MM.yyyy HH:mm");
    }
}
