/*
 * Immutable records for a report column header with a width defaulting to 1, and for a heat status
 * tag's code, name and color.
 */
namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

internal sealed record ReportColumn(string Header, float Width = 1);

internal sealed record HeatStatusTag(string Code, string Name, string Color);
