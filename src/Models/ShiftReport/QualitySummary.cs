/*
 * Immutable record of quality counts (heats with a grade change or no final sample, heats missing
 * C, CE, Mn, V or other results, and total samples), each with a comma-separated heat-name list
 * that defaults to empty.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport;

public sealed record QualitySummary(
    int GradeChangedHeats,
    int MissingFinalSampleHeats,
    int MissingC,
    int MissingCE,
    int MissingMn,
    int MissingV,
    int MissingOther,
    int TotalSamples,

    // Listas de nombres separados por coma:
    string MissingFinalSampleHeatNames = "",
    string GradeChangedHeatNames       = "",
    string MissingCHeatNames           = "",
    string MissingCEHeatNames          = "",
    string MissingMnHeatNames          = "",
    string MissingVHeatNames           = "",
    string MissingOtherHeatNames       = ""
);
