namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport;

/// <summary>
/// Duration is supplied, not derived from StartUtc and EndUtc, so nothing here keeps them
/// consistent.
/// </summary>
public sealed record GanttProcess(
    int ProcessId,
    int AssetId,
    string ProcessCode,
    int? TreatmentNumber,
    string AssetName,
    DateTime StartUtc,
    DateTime? EafStartProcessUtc,   // PROC_START — mandato exacto; null = processInProgress (barra sólida)
    DateTime? EafStartHeatUtc,      // JOB_START  — null en FOUND/BOF
    DateTime EndUtc,
    string? HeatName,
    int? HeatId,
    int? ShiftId,
    string? LadleName,
    string? TundishName,
    string GradeName,
    int Duration,
    string? Comments
);
