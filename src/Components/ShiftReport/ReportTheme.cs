namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// Hex colours shared by the report's header, cards and tables.
/// </summary>
internal static class ReportTheme
{
    public const string Secondary = "#E0E0E0";
    public const string Border = "#D5D5D5";
    public const string EafAccent = "#DAE8FC";
    public const string LmfAccent = "#D5E8D4";
    public const string CasterAccent = "#F4D2D2";
    public const string LabAccent = "#479DC4";
    public const string Error = "#D32F2F";
    public const string Muted = "#5F6B76";
    public const string White = "#FFFFFF";
}
