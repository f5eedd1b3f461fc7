/*
 * Sealed immutable record with value equality: HeatsCount and HeatsWithMultipleTreatments are
 * plain ints, while each of its six decimal figures may be null.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
    public sealed record LmfSummary(
        int HeatsCount,
        decimal? EnergyMWh,
        decimal? AverageKWhPerTon,
        decimal? AverageFirstTreatmentTimeMinutes,
        int HeatsWithMultipleTreatments,
        decimal? AveragePowerOnMinutes,
        decimal? AveragePowerOffMinutes,
        decimal? AverageAdditionsPounds
    );
}
