/*
 * Renders one table of heats for the shift report PDF, using QuestPDF. Each row is turned by
 * FormatRow into a list of strings whose positions must line up with the order of the columns
 * passed in. Compose then lays out a title row and a header row, followed by one body cell per
 * column. When status is shown, column 1 is replaced by a coloured tag looked up in
 * HeatStatusCatalog. Tap-to-tap, super heat and yield cells switch to the error colour when they
 * miss the configured thresholds. With no rows, only the title and a no-data element are drawn.
 */
using WELSAVAN.TELBETEC_MS.Models.ShiftReport;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

internal sealed record ReportCategoryTag(string Name, string Color);

internal static class HeatStatusCatalog
{
    /// <summary>
    /// Keys are matched ignoring case, so "m" and "M" both resolve to the Melting tag.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HeatStatusTag> Tags =
        new Dictionary<string, HeatStatusTag>(StringComparer.OrdinalIgnoreCase)
        {
            ["S"] = new HeatStatusTag("S", "Scheduled", "#0288D1"),
            ["M"] = new HeatStatusTag("M", "Melting", "#FF7043"),
            ["T"] = new HeatStatusTag("T", "Tapped", "#FFD600"),
            ["L"] = new HeatStatusTag("L", "In LMF", "#00610E"),
            ["U"] = new HeatStatusTag("U", "Ready To Cast", "#FFC107"),
            ["C"] = new HeatStatusTag("C", "In Caster", "#FF5722"),
            ["O"] = new HeatStatusTag("O", "Opened", "#43A047"),
            ["P"] = new HeatStatusTag("P", "Closed", "#607D8B"),
            ["F"] = new HeatStatusTag("F", "Finished", "#3F51B5")
        };

    /// <summary>
    /// Trims the code before the lookup. It returns false, leaving tag null, for null, blank or
    /// unknown codes.
    /// </summary>
    public static bool TryGet(string? code, out HeatStatusTag? tag)
    {
        tag = null;
        return !string.IsNullOrWhiteSpace(code)
            && Tags.TryGetValue(code.Trim(), out tag);
    }
}

internal sealed class HeatTableComponent : IComponent
{
    internal const string SuperHeatColumnHeader = "Super Heat [ºF]";
    internal const string YieldColumnHeader = "Yield [%]";

    private const int StatusColumnIndex = 1;
    /// <summary>
    /// Matches FormatRow's order: Heat 0, Grade 1, Ladle 2, Start 3, Tap 4, tap-to-tap 5. The
    /// status placeholder shifts this to 6.
    /// </summary>
    private const int TapToTapColumnIndexWithoutStatus = 5;
    /// <summary>
    /// The same width and height are used as the SVG viewBox, so the rounded rectangle fills the
    /// tag box exactly.
    /// </summary>
    private const float StatusTagWidth = 8f;
    private const float StatusTagHeight = 7f;
    private const float StatusTagRadius = 1.5f;
    private const float StatusTagFontSize = 4.5f;
    private const float StatusContentSpacing = 1.5f;

    private readonly string _title;
    private readonly IReadOnlyList<ReportColumn> _columns;
    private readonly IReadOnlyList<HeatRow> _rows;
    private readonly bool _showStatus;
    private readonly decimal _eafTargetTapToTap;
    private readonly decimal _casterMinSuperHeat;
    private readonly decimal _casterTargetYield;
    private readonly float _fontSize;

    public HeatTableComponent(
        string title,
        IReadOnlyList<ReportColumn> columns,
        IReadOnlyList<HeatRow> rows,
        bool showStatus,
        decimal eafTargetTapToTap,
        decimal casterMinSuperHeat,
        decimal casterTargetYield,
        float fontSize = 6f)
    {
        _title = title;
        _columns = columns;
        _rows = rows;
        _showStatus = showStatus;
        _eafTargetTapToTap = eafTargetTapToTap;
        _casterMinSuperHeat = casterMinSuperHeat;
        _casterTargetYield = casterTargetYield;
        _fontSize = fontSize;
    }

    public void Compose(IContainer container)
    {
        // Moves to a new page if less than 70 points remain, so the title is not left alone at the
        // bottom of a page.
        container.EnsureSpace(70).Column(column =>
        {
            if (_rows.Count == 0)
            {
                column.Spacing(ReportLayout.TitleContentSpacing);
                column.Item().Text(_title).FontSize(12).Bold();
                column.Item().Element(ReportTableComponent.NoData);
                return;
            }

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(definition =>
                {
                    foreach (var column in _columns)
                        definition.RelativeColumn(column.Width);
                });

                // The title sits inside the table header, so QuestPDF repeats it with the column
                // headers on each page the table spans.
                table.Header(header =>
                {
                    header.Cell().ColumnSpan((uint)_columns.Count)
                        .PaddingBottom(ReportLayout.TitleContentSpacing)
                        .Text(_title)
                        .FontSize(12)
                        .Bold();
                    foreach (var column in _columns)
                        header.Cell().Element(HeaderCell).Text(column.Header)
                            .FontSize(_fontSize).SemiBold();
                });

                foreach (var row in _rows)
                {
                    var values = FormatRow(row);
                    for (var index = 0; index < _columns.Count; index++)
                    {
                        var cell = table.Cell().Element(BodyCell);
                        // If a row yields fewer values than there are columns, the missing cells
                        // are blank. Values beyond the column count are never drawn.
                        var text = index < values.Count ? values[index] : string.Empty;
                        var displayValue = ReportFormat.CellValue(text);
                        // The status cell is drawn from row.Status, not from the empty
                        // placeholder. The formatted placeholder is only passed through as the
                        // fallback text.
                        if (_showStatus && index == StatusColumnIndex)
                        {
                            cell.Element(statusCell => ComposeStatus(statusCell, row.Status, displayValue));
                        }
                        else
                        {
                            var value = cell.Text(displayValue).FontSize(_fontSize);
                            // Each check tests its own column, so at most one of them can match a
                            // given cell.
                            if (IsTapToTapError(row, index))
                                value.FontColor(ReportTheme.Error);
                            if (IsSuperHeatError(row, index))
                                value.FontColor(ReportTheme.Error);
                            if (IsYieldError(row, index))
                                value.FontColor(ReportTheme.Error);
                        }
                    }
                }
            });
        });
    }

    private IReadOnlyList<string> FormatRow(HeatRow row)
    {
        var values = new List<string>
        {
            row.Heat
        };

        // This empty entry holds position 1 for the status tag, keeping every later value aligned
        // with its column.
        if (_showStatus)
            values.Add(string.Empty);

        values.AddRange([
            row.Grade,
            row.Ladle,
            ReportFormat.Time(row.StartUtc),
            ReportFormat.Time(row.TapTimeUtc),
            ReportFormat.Number(row.TapToTapMinutes, "0.0"),
            ReportFormat.Number(row.ScrapTons, "0.0"),
            ReportFormat.Number(row.EnergyMWh, "0.0"),
            ReportFormat.Number(row.SteelWeight, "0.0"),
            ReportFormat.Time(row.LmfArriveUtc),
            ReportFormat.Time(row.LmfShipUtc),
            ReportFormat.Number(row.LmfLastTemperature, "0"),
            ReportFormat.Time(row.LadleOpenUtc),
            ReportFormat.Time(row.LadleCloseUtc),
            ReportFormat.Number(row.SuperHeat, "0.0"),
            ReportFormat.Number(row.BilletsWeight, "0.0"),
            ReportFormat.Number(row.YieldPercent, "0.0")
        ]);

        return values;
    }

    /// <summary>
    /// The comparison is strictly greater than. With a target of 60, a value of 62.5 is flagged but
    /// 60.0 is not.
    /// </summary>
    private bool IsTapToTapError(HeatRow row, int columnIndex)
        => columnIndex == TapToTapColumnIndexWithoutStatus + (_showStatus ? 1 : 0)
            && row.TapToTapMinutes > _eafTargetTapToTap;

    /// <summary>
    /// Found by exact, case-sensitive header text rather than by index, so this column can sit
    /// anywhere in the list. With a minimum of 50, a value of 48 is flagged.
    /// </summary>
    private bool IsSuperHeatError(HeatRow row, int columnIndex)
        => string.Equals(_columns[columnIndex].Header, SuperHeatColumnHeader, StringComparison.Ordinal)
            && row.SuperHeat.HasValue && row.SuperHeat.Value < _casterMinSuperHeat;

    /// <summary>
    /// Same header matching as super heat. With a target of 95, a yield of 94.9 turns red.
    /// </summary>
    private bool IsYieldError(HeatRow row, int columnIndex)
        => string.Equals(_columns[columnIndex].Header, YieldColumnHeader, StringComparison.Ordinal)
            && row.YieldPercent.HasValue && row.YieldPercent.Value < _casterTargetYield;

    private void ComposeStatus(IContainer container, string? code, string fallback)
    {
        // A blank status shows the formatted fallback text instead of a tag.
        if (string.IsNullOrWhiteSpace(code))
        {
            container.Text(fallback).FontSize(_fontSize);
            return;
        }

        // A code that is not in the catalog draws nothing, leaving the cell empty.
        if (!HeatStatusCatalog.TryGet(code, out var status) || status is null)
            return;

        container.Row(row =>
        {
            row.Spacing(StatusContentSpacing);
            // The SVG background layer sits beneath the primary layer that holds the white status
            // letter, centred on the tag.
            row.ConstantItem(StatusTagWidth).Height(StatusTagHeight).Layers(layers =>
            {
                layers.Layer().Svg(StatusTagBackground(status.Color)).FitArea();
                layers.PrimaryLayer().AlignMiddle().AlignCenter().Text(status.Code)
                    .FontSize(StatusTagFontSize).Bold().FontColor(ReportTheme.White);
            });
            // ScaleToFit shrinks the status name rather than wrapping it when the column is
            // narrow.
            row.RelativeItem().AlignMiddle().ScaleToFit().Text(status.Name).FontSize(_fontSize);
        });
    }

    /// <summary>
    /// Invariant culture makes the float values print with a dot, for example rx="1.5", rather than
    /// the comma some cultures use, which would break the SVG.
    /// </summary>
    private static string StatusTagBackground(string color)
        => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"<svg viewBox=\"0 0 {StatusTagWidth} {StatusTagHeight}\"><rect width=\"{StatusTagWidth}\" height=\"{StatusTagHeight}\" rx=\"{StatusTagRadius}\" fill=\"{color}\" /></svg>");

    /// <summary>
    /// Shared styling for header cells, exposed as internal static so other report tables can reuse
    /// it.
    /// </summary>
    internal static IContainer HeaderCell(IContainer container) => container
        .Background(ReportTheme.Secondary)
        .BorderBottom(1)
        .BorderColor(ReportTheme.Border)
        .PaddingVertical(3)
        .PaddingHorizontal(2);

    /// <summary>
    /// Body cells get a thinner bottom border than header cells.
    /// </summary>
    internal static IContainer BodyCell(IContainer container) => container
        .BorderBottom(0.5f)
        .BorderColor(ReportTheme.Border)
        .PaddingVertical(2)
        .PaddingHorizontal(2);
}
