/*
 * Holds everything one shift report needs: shift details, per-area summaries, Gantt data and
 * read-only row lists for each report table.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport;

public sealed record ShiftReportData(
    ShiftInfo Shift,
    EafSummary Eaf,
    LmfSummary Lmf,
    CasterSummary Caster,
    QualitySummary Quality,
    GanttData Gantt,
    IReadOnlyList<HeatRow> Heats,
    IReadOnlyList<ProductionRow> Production,
    IReadOnlyList<MissedChemistryRow> MissedChemistries,
    IReadOnlyList<DelayRow> Delays,
    IReadOnlyList<StrandLossRow> StrandLosses);
