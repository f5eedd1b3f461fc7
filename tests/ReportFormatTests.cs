/*
 * Checks the shift report's formatting helpers: duration text, Eastern-time clock display and heat
 * status code lookup.
 */
using WELSAVAN.TELBETEC_MS.Components.ShiftReport;

namespace WELSAVAN.TELBETEC_MS.Tests;

public class ReportFormatTests
{
    /// <summary>
    /// 125 s gives 2:05 as minutes and seconds. 3725 s is over an hour and gives 1:02 as hours and
    /// minutes. 90000 s gives 25:00 because hours are not wrapped at 24.
    /// </summary>
    [Theory]
    [InlineData(125, "2:05")]
    [InlineData(3725, "1:02")]
    [InlineData(90000, "25:00")]
    public void Duration_ShowsMinutesUnderAnHour_AndUnwrappedHoursAbove(int seconds, string expected)
    {
        Assert.Equal(expected, ReportFormat.Duration(seconds));
    }

    [Fact]
    public void Time_ShowsEasternTimeAcrossTheDaylightSavingChange()
    {
        // The two UTC instants are an hour apart but straddle the spring-forward change, so the
        // shown clock jumps from 01:30 to 03:30.
        Assert.Equal("01:30", ReportFormat.Time(new DateTime(2026, 3, 8, 6, 30, 0, DateTimeKind.Utc)));
        Assert.Equal("03:30", ReportFormat.Time(new DateTime(2026, 3, 8, 7, 30, 0, DateTimeKind.Utc)));
    }

    [Fact]
    public void HeatStatusCatalog_TrimsAndIgnoresCase_AndRefusesUnknownCodes()
    {
        Assert.True(HeatStatusCatalog.TryGet(" t ", out var tapped));
        Assert.Equal("Tapped", tapped!.Name);
        Assert.False(HeatStatusCatalog.TryGet("X", out _));
    }
}
