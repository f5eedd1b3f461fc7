/*
 * Formats report values as display strings: UTC timestamps converted to US Eastern time, numbers
 * in invariant culture, blank cells as a dash, and second counts as clock-style durations. The
 * Eastern zone is resolved once, on first use of the class, and shared by every time method.
 */
using System.Globalization;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

internal static class ReportFormat
{
    // 전체 리포트는 MES 운영 기준 시간(뉴욕, 서머타임 자동 적용)으로 표시한다.
    private const string EmptyCellDisplayValue = "-";
    private const string TimeFormat = "HH:mm";
    private const string WindowsEasternTimeZone = "Eastern Standard Time";
    private const string IanaEasternTimeZone = "America/New_York";

    /// <summary>
    /// Because this is a static field, if neither zone ID is found the type initializer fails and
    /// no member of the class can be used.
    /// </summary>
    private static readonly TimeZoneInfo EasternTimeZone = ResolveEasternTimeZone();

    public static string Time(DateTime? utc)
    {
        // Null gives an empty string, not the dash that CellValue uses.
        if (!utc.HasValue) return string.Empty;
        return TimeZoneInfo.ConvertTimeFromUtc(NormalizeUtc(utc.Value), EasternTimeZone)
            .ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    public static string DateTime(DateTime? utc)
    {
        if (!utc.HasValue) return string.Empty;
        return TimeZoneInfo.ConvertTimeFromUtc(NormalizeUtc(utc.Value), EasternTimeZone)
            .ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static DateTime Eastern(DateTime utc)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(NormalizeUtc(utc), EasternTimeZone);
    }

    /// <summary>
    /// With the default format, 12.36 gives "12.4", and null gives an empty string.
    /// </summary>
    public static string Number(decimal? value, string format = "0.0")
        => value?.ToString(format, CultureInfo.InvariantCulture) ?? string.Empty;

    public static string Integer(int? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    public static string CellValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? EmptyCellDisplayValue : value;

    public static string Duration(int seconds)
    {
        var duration = TimeSpan.FromSeconds(seconds);
        // Hours are not wrapped into days, and seconds are dropped once an hour is reached: 3725
        // gives "1:02", 90000 gives "25:00" and 125 gives "2:05".
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}:{duration.Minutes:00}"
            : $"{duration.Minutes}:{duration.Seconds:00}";
    }

    /// <summary>
    /// A Local or Unspecified value keeps its clock reading and is only relabeled as UTC, so
    /// callers must pass UTC readings. The System prefix is needed because this class's DateTime
    /// method hides the type name.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : System.DateTime.SpecifyKind(value, DateTimeKind.Utc);

    private static TimeZoneInfo ResolveEasternTimeZone()
    {
        try
        {
            // The Windows ID is tried first; on systems that only know IANA IDs this lookup throws
            // and the fallback below is used.
            return TimeZoneInfo.FindSystemTimeZoneById(WindowsEasternTimeZone);
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(IanaEasternTimeZone);
        }
    }
}
