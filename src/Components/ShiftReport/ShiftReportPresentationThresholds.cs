namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// Limits and targets that colour the report's figures red; ShiftReportService reads them from the
/// UTL settings and falls back to Default one by one.
/// </summary>
public sealed record ShiftReportPresentationThresholds(
    int EafMaxAverageTapToTap,
    int EafMaxAverageEnergy,
    int EafTargetYield,
    int LmfMaxAverageTreatmentTime,
    int CasterTargetTonsPerHour,
    int CasterTargetYield,
    int CasterMinAverageSuperHeat)
{
    public static ShiftReportPresentationThresholds Default { get; } = new(60, 420, 88, 45, 100, 96, 40);
}
