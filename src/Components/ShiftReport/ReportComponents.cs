/*
 * Draws a bordered summary card for one process area: a title bar under a colored accent strip,
 * then up to two large primary metrics side by side, then the remaining metrics two per row in
 * smaller type. The accent color is looked up from the card title. Every metric value goes through
 * ComposeMetric, so labels, error coloring and digit alignment stay uniform at both sizes.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// IsError switches the value text to the theme error color.
/// </summary>
internal sealed record ReportMetric(string Label, string Value, bool IsError = false);

internal sealed class SummaryCardComponent : IComponent
{
    /// <summary>
    /// Metrics before this index go in the large header row, and the rest fill the two-column grid
    /// below it.
    /// </summary>
    private const int PrimaryMetricCount = 2;
    /// <summary>
    /// OpenType tabular-figures feature, which gives every digit the same width so numbers line up
    /// across rows and cards.
    /// </summary>
    private const string TabularNumeralsFeature = "tnum";

    private readonly string _title;
    private readonly IReadOnlyList<ReportMetric> _metrics;

    /// <summary>
    /// Lookup is case-insensitive, so "eaf" also matches; a title outside these four keys makes
    /// Compose throw KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AccentByTitle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["EAF"] = ReportTheme.EafAccent,
        ["LMF"] = ReportTheme.LmfAccent,
        ["Caster"] = ReportTheme.CasterAccent,
        ["Lab"] = ReportTheme.LabAccent
    };

    public SummaryCardComponent(string title, IReadOnlyList<ReportMetric> metrics)
    {
        _title = title;
        _metrics = metrics;
    }

    public void Compose(IContainer container)
    {
        // The outer box has no top border because the header item draws its own 3-point accent
        // border there.
        container
            .BorderLeft(1, Unit.Point).BorderColor(ReportTheme.Border)
            .BorderRight(1, Unit.Point).BorderColor(ReportTheme.Border)
            .BorderBottom(1, Unit.Point).BorderColor(ReportTheme.Border)
            .Background(ReportTheme.White)
            .Column(column =>
            {
                column.Item().BorderTop(3, Unit.Point).BorderColor(AccentByTitle[_title]).Element(header => header
                    .BorderBottom(1).BorderColor(ReportTheme.Border)
                    .PaddingHorizontal(7).PaddingVertical(5)
                    .Text(_title.ToUpperInvariant())
                    .Bold().FontSize(8).LetterSpacing(0.055f));

                column.Item()
                    .BorderBottom(2, Unit.Point).BorderColor(ReportTheme.Border).PaddingHorizontal(7).PaddingVertical(6)
                    .Row(row =>
                    {
                        // With fewer than two metrics, only the available ones are drawn, each
                        // taking an equal share of the row.
                        for (var index = 0; index < Math.Min(PrimaryMetricCount, _metrics.Count); index++)
                        {
                            var metric = _metrics[index];
                            var metricItem = row.RelativeItem();
                            // The second primary metric gets a divider on its left, and the first
                            // gets matching padding on its right instead.
                            metricItem = index > 0
                                ? metricItem.BorderLeft(1, Unit.Point).BorderColor(ReportTheme.Border).PaddingLeft(6)
                                : metricItem.PaddingRight(6);

                            metricItem.Element(metricContainer => ComposeMetric(metricContainer, metric, isPrimary: true));
                        }
                    });

                column.Item().PaddingHorizontal(7).PaddingBottom(2).Column(metricsColumn =>
                {
                    // With 7 metrics, the secondary rows hold indexes 2–3, 4–5 and 6, and the last
                    // row has a single cell spanning the full width.
                    for (var index = PrimaryMetricCount; index < _metrics.Count; index += 2)
                    {
                        // The first secondary row already sits under the primary row's bottom
                        // border, so only later rows draw a divider above them; with 7 metrics,
                        // the rows starting at 4 and 6 get one.
                        var hasTopBorder = index >= PrimaryMetricCount * 2;
                        metricsColumn.Item().Row(row =>
                        {
                            for (var pairIndex = 0; pairIndex < 2 && index + pairIndex < _metrics.Count; pairIndex++)
                            {
                                var metric = _metrics[index + pairIndex];
                                row.RelativeItem().Element(metricContainer => ComposeSecondaryMetric(
                                    metricContainer,
                                    metric,
                                    hasTopBorder,
                                    isRightColumn: pairIndex > 0));
                            }
                        });
                    }
                });
            });
    }

    private static void ComposeSecondaryMetric(IContainer container, ReportMetric metric, bool hasTopBorder, bool isRightColumn)
    {
        if (hasTopBorder)
            container = container.BorderTop(1, Unit.Point).BorderColor(ReportTheme.Border);

        // Padding sits on the side facing the other column, which leaves a 6-point gutter between
        // the two cells.
        container = isRightColumn
            ? container.PaddingLeft(6)
            : container.PaddingRight(6);

        container.PaddingVertical(5).Element(metricContainer => ComposeMetric(metricContainer, metric, isPrimary: false));
    }

    private static void ComposeMetric(IContainer container, ReportMetric metric, bool isPrimary)
    {
        container.Column(column =>
        {
            column.Spacing(1);
            column.Item().Text(metric.Label)
                .FontSize(5.5f)
                .FontColor(ReportTheme.Muted);

            var valueText = column.Item().Text(metric.Value)
                .FontSize(isPrimary ? 10 : 7.5f)
                .FontColor(metric.IsError ? ReportTheme.Error : Colors.Black)
                .EnableFontFeature(TabularNumeralsFeature);

            // Primary values are 10-point bold and secondary ones 7.5-point semibold, so the size
            // and weight change together.
            if (isPrimary)
                valueText.Bold();
            else
                valueText.SemiBold();
        });
    }
}
