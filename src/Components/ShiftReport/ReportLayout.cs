namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// Spacing in points, matching the literal 14 and 5 used in ShiftReportDocument.
/// </summary>
internal static class ReportLayout
{
    public const float SectionSpacing = 14;
    public const float TitleContentSpacing = 5;
}
