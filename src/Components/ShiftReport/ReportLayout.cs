namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// Spacing in points between report sections, and between a title and its content.
/// </summary>
internal static class ReportLayout
{
    public const float SectionSpacing = 14;
    public const float TitleContentSpacing = 5;
}
