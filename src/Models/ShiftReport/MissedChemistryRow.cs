using System;

namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
    /// <summary>
    /// One missed chemistry-sample row for the shift report.
    /// </summary>
    public sealed record MissedChemistryRow(
        string   Heat,
        string   Grade,
        string   Sample,
        string   Elements,
        DateTime? ResultsTimeUtc,
        string   Technician,
        string   Comments,
        bool     IsFinalSampleMissing);
}
