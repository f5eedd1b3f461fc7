/*
 * Sealed immutable record of caster figures with value equality: its three counts are plain ints,
 * and its seven other values are nullable decimals that may be absent.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
    public sealed record CasterSummary(
        int Heats,
        decimal? LiquidSteel,
        decimal? BilletTons,
        decimal? AverageSuperHeat,
        decimal? YieldPercent,
        decimal? TonsPerHour,
        decimal? CasterRuntimePercent,
        decimal? DelayTimeMinutes,
        int BilletsCount,
        int UnidentifiedScrappedBillets
    );
}
