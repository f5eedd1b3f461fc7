/*
 * Sealed immutable record with value equality: Heats is its only non-nullable value, and each of
 * its nine decimal figures may be null.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
    public sealed record EafSummary(
        int Heats,
        decimal? ScrapTons,
        decimal? SteelTons,
        decimal? YieldPercent,
        decimal? Energy,
        decimal? KWhPerTon,
        decimal? AverageTapToTap,
        decimal? AveragePowerOn,
        decimal? AveragePowerOff,
        decimal? DelayTimeMinutes
    );
}
