/*
 * Builds a QuestPDF document for one shift report from a ShiftReportData instance and presentation
 * thresholds. The document uses one A4 page template with a header (production date, shift, crew
 * and time window), a content column and a "Page X of Y" footer, and QuestPDF repeats that
 * template on every page the content fills. The content has two blocks. The first holds the
 * summary cards, the Gantt chart and the heats and production tables. The second holds missed
 * chemistries, the two top-delay tables and strand losses. Summary metrics show "-" when a unit
 * has no heats, and some are marked as errors when they cross a threshold.
 */
using WELSAVAN.TELBETEC_MS.Models.ShiftReport;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// Implements QuestPDF's IDocument, so a caller passes an instance to QuestPDF to render it. All
/// three fields are set only in the constructor.
/// </summary>
public sealed class ShiftReportDocument : IDocument
{
    /// <summary>
    /// Used by FormatOutOfSpecElements, so "A) B" becomes "A)", a line break, then "B".
    /// </summary>
    private const string OutOfSpecElementSeparator = ") ";

    private readonly ShiftReportData _data;
    private readonly bool _showHeatStatus;
    /// <summary>
    /// Threshold values are ints, while the metrics compared with them are decimals.
    /// </summary>
    private readonly ShiftReportPresentationThresholds _thresholds;

    /// <summary>
    /// Convenience overload that applies ShiftReportPresentationThresholds.Default.
    /// </summary>
    public ShiftReportDocument(ShiftReportData data, bool showHeatStatus)
        : this(data, showHeatStatus, ShiftReportPresentationThresholds.Default)
    {
    }

    /// <summary>
    /// showHeatStatus decides whether the heats table gets a Status column.
    /// </summary>
    public ShiftReportDocument(ShiftReportData data, bool showHeatStatus, ShiftReportPresentationThresholds thresholds)
    {
        // Null data or thresholds fail here rather than later, during composition.
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _showHeatStatus = showHeatStatus;
        _thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    /// <summary>
    /// A single Page call defines the layout; content that overflows continues onto further pages
    /// with the same header and footer.
    /// </summary>
    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // Margins are in points. The 7 pt Arial default applies to all text unless an element
            // overrides it, as the headings and header do.
            page.Size(QuestPDF.Helpers.PageSizes.A4);
            page.MarginHorizontal(24);
            page.MarginVertical(20);
            page.DefaultTextStyle(style => style.FontFamily("Arial").FontSize(7));

            page.Header().Element(ComposeHeader);
            page.Content().PaddingTop(10).Column(ComposeContent);
            // CurrentPageNumber and TotalPages are filled in by QuestPDF when it lays out the
            // pages.
            page.Footer().AlignCenter().Text(text =>
            {
                text.Span("Page ");
                text.CurrentPageNumber();
                text.Span(" of ");
                text.TotalPages();
            });
        });
    }

    private void ComposeHeader(IContainer container)
    {
        // Both times go through ReportFormat.Time, and the header line adds an "ET" label after
        // them.
        var start = ReportFormat.Time(_data.Shift.StartUtc);
        var end = ReportFormat.Time(_data.Shift.EndUtc);
        // The invariant culture keeps the full month name in English whatever the server culture
        // is, with a two-digit day and a four-digit year.
        var productionDate = _data.Shift.ProductionDate.ToString("MMMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Matching is case-sensitive: only "N" and "D" are renamed, and any other shift code is
        // printed unchanged.
        var shiftDisplay = _data.Shift.Shift switch
        {
            "N" => "Night",
            "D" => "Day",
            var value => value
        };

        container.BorderBottom(1).BorderColor(ReportTheme.Border).PaddingBottom(8).Column(column =>
        {
            column.Item().AlignCenter().Text("MELTSHOP Shift Report").Bold().FontSize(18);
            column.Item().PaddingTop(3).AlignCenter().Text($"{productionDate} | {shiftDisplay} | Crew {_data.Shift.Crew} | {start} - {end} ET").FontSize(10).FontColor(ReportTheme.Muted);
        });
    }

    private void ComposeContent(ColumnDescriptor column)
    {
        // First block: summary cards, Gantt chart, heats and production tables, separated by
        // SectionSpacing.
        column.Item().Column(firstPage =>
        {
            firstPage.Spacing(ReportLayout.SectionSpacing);

            firstPage.Item().Column(section =>
            {
                section.Spacing(ReportLayout.TitleContentSpacing);
                // SectionHeading sets a bold 12 pt default style on the container, so the Text
                // placed in it inherits that style.
                section.Item().Element(SectionHeading).Text("Shift Summary");
                section.Item().Row(ComposeSummaries);
            });

            firstPage.Item().Column(section =>
            {
                section.Spacing(ReportLayout.TitleContentSpacing);
                section.Item().Element(SectionHeading).Text("Gantt");
                // ShowEntire keeps the Gantt chart whole: if it doesn't fit in the space left on a
                // page, it moves to the next page instead of being split.
                section.Item().ShowEntire().Component(new GanttComponent(_data.Gantt, _data.Shift.StartUtc, _data.Shift.EndUtc));
            });

            firstPage.Item().Component(CreateHeatsTable());
            firstPage.Item().Component(CreateProductionTable());
        });

        // These two items are exclusive. If the first block ends on page 1, a page break starts
        // the second block on page 2. If the first block has already overflowed to a later page,
        // only a SectionSpacing gap is added, so no extra page break is forced.
        column.Item().ShowIf(context => context.PageNumber > 1).Height(ReportLayout.SectionSpacing);
        column.Item().ShowIf(context => context.PageNumber == 1).PageBreak();

        // Second block: missed chemistries, the EAF and Caster top-delay tables, and strand
        // losses.
        column.Item().Column(secondPage =>
        {
            secondPage.Spacing(ReportLayout.SectionSpacing);
            secondPage.Item().Component(CreateMissedChemistryTable());
            // The asset name is compared case-insensitively with each delay's Asset in
            // CreateDelayTable.
            secondPage.Item().Component(CreateDelayTable("Top 5 EAF Delays", "EAF"));
            secondPage.Item().Component(CreateDelayTable("Top 5 Caster Delays", "Caster"));
            secondPage.Item().Component(CreateStrandLossTable());
        });
    }

    private void ComposeSummaries(RowDescriptor row)
    {
        // A unit counts as having data only when its heat count is above zero. Without data, its
        // decimal metrics show "-" and are never flagged.
        var hasEafData = _data.Eaf.Heats > 0;
        var hasLmfData = _data.Lmf.HeatsCount > 0;
        var hasCasterData = _data.Caster.Heats > 0;
        // The Lab card reuses the Caster flag, so its missing-sample counters can turn red only
        // when the caster had heats.
        var hasQualityData = hasCasterData;

        // RelativeItem with no argument gives the four cards equal widths, with a 7-point gap
        // between them.
        row.Spacing(7);
        // Energy per ton and tap-to-tap are flagged when strictly above their maximums, and yield
        // when strictly below its target.
        row.RelativeItem().Component(new SummaryCardComponent("EAF", new[]
        {
            HeatMetric(_data.Eaf.Heats),
            SummaryMetric(hasEafData, "Avg. En./t [kWh/t]", _data.Eaf.KWhPerTon, isError: IsAboveLimit(hasEafData, _data.Eaf.KWhPerTon, _thresholds.EafMaxAverageEnergy)),
            SummaryMetric(hasEafData, "Avg. Energy [MWh]", _data.Eaf.Energy),
            SummaryMetric(hasEafData, "Yield", _data.Eaf.YieldPercent, "%", IsBelowTarget(hasEafData, _data.Eaf.YieldPercent, _thresholds.EafTargetYield)),
            SummaryMetric(hasEafData, "Avg. Scrap [t]", _data.Eaf.ScrapTons),
            SummaryMetric(hasEafData, "Avg. Steel [t]", _data.Eaf.SteelTons),
            SummaryMetric(hasEafData, "Avg. Power-On [min]", _data.Eaf.AveragePowerOn),
            SummaryMetric(hasEafData, "Avg. Power-Off [min]", _data.Eaf.AveragePowerOff),
            SummaryMetric(hasEafData, "Avg. Tap-To-Tap [min]", _data.Eaf.AverageTapToTap, isError: IsAboveLimit(hasEafData, _data.Eaf.AverageTapToTap, _thresholds.EafMaxAverageTapToTap)),
            SummaryMetric(hasEafData, "Delay [min]", _data.Eaf.DelayTimeMinutes)
        }));
        // Multi-Treat Heats goes through CounterMetric, so its count appears even when the LMF had
        // no heats, and it is never flagged.
        row.RelativeItem().Component(new SummaryCardComponent("LMF", new[]
        {
            HeatMetric(_data.Lmf.HeatsCount),
            SummaryMetric(hasLmfData, "Avg. 1st Treat. [min]", _data.Lmf.AverageFirstTreatmentTimeMinutes, isError: IsAboveLimit(hasLmfData, _data.Lmf.AverageFirstTreatmentTimeMinutes, _thresholds.LmfMaxAverageTreatmentTime)),
            SummaryMetric(hasLmfData, "Energy [MWh]", _data.Lmf.EnergyMWh),
            SummaryMetric(hasLmfData, "Avg. Energy [KWh/t]", _data.Lmf.AverageKWhPerTon),
            SummaryMetric(hasLmfData, "Avg. Power-On [min]", _data.Lmf.AveragePowerOnMinutes),
            SummaryMetric(hasLmfData, "Avg. Power-Off [min]", _data.Lmf.AveragePowerOffMinutes),
            CounterMetric("Multi-Treat Heats", _data.Lmf.HeatsWithMultipleTreatments),
            SummaryMetric(hasLmfData, "Avg. Additions [lb]", _data.Lmf.AverageAdditionsPounds)
        }));
        // TPH, yield and average super heat are flagged when strictly below their thresholds. The
        // billet counters always show their raw numbers.
        row.RelativeItem().Component(new SummaryCardComponent("Caster", new[]
        {
            HeatMetric(_data.Caster.Heats),
            SummaryMetric(hasCasterData, "TPH", _data.Caster.TonsPerHour, isError: IsBelowTarget(hasCasterData, _data.Caster.TonsPerHour, _thresholds.CasterTargetTonsPerHour)),
            SummaryMetric(hasCasterData, "Runtime", _data.Caster.CasterRuntimePercent, "%"),
            SummaryMetric(hasCasterData, "Yield", _data.Caster.YieldPercent, "%", IsBelowTarget(hasCasterData, _data.Caster.YieldPercent, _thresholds.CasterTargetYield)),
            SummaryMetric(hasCasterData, "Liquid Steel [t]", _data.Caster.LiquidSteel),
            SummaryMetric(hasCasterData, "Billet Steel [t]", _data.Caster.BilletTons),
            CounterMetric("Billets", _data.Caster.BilletsCount),
            CounterMetric("Unid+Scrap Billets", _data.Caster.UnidentifiedScrappedBillets),
            SummaryMetric(hasCasterData, "Avg. Super Heat [ºF]", _data.Caster.AverageSuperHeat, isError: IsBelowTarget(hasCasterData, _data.Caster.AverageSuperHeat, _thresholds.CasterMinAverageSuperHeat)),
            SummaryMetric(hasCasterData, "Delay [min]", _data.Caster.DelayTimeMinutes)
        }));
        // Total Samples is never flagged. Each other counter is red when it is positive and the
        // caster had heats; for example, Missing C = 2 with zero caster heats shows "2" unflagged.
        row.RelativeItem().Component(new SummaryCardComponent("Lab", new[]
        {
            CounterMetric("Total Samples", _data.Quality.TotalSamples),
            CounterMetric("No Final Sample", _data.Quality.MissingFinalSampleHeats, hasQualityData),
            CounterMetric("Missing Heats", _data.Quality.GradeChangedHeats, hasQualityData),
            CounterMetric("Missing C", _data.Quality.MissingC, hasQualityData),
            CounterMetric("Missing CE", _data.Quality.MissingCE, hasQualityData),
            CounterMetric("Missing Mn", _data.Quality.MissingMn, hasQualityData),
            CounterMetric("Missing V", _data.Quality.MissingV, hasQualityData),
            CounterMetric("Missing Other", _data.Quality.MissingOther, hasQualityData)
        }));
    }

    /// <summary>
    /// Column widths are relative weights, not points. Heat always comes first.
    /// </summary>
    private HeatTableComponent CreateHeatsTable()
    {
        var columns = new List<ReportColumn>
        {
            new("Heat", 1.1f)
        };

        // Status is inserted second, right after Heat, only when enabled; the same flag is also
        // passed to HeatTableComponent below.
        if (_showHeatStatus)
        {
            columns.Add(new ReportColumn("Status", 0.7f));
        }

        columns.AddRange(new[]
        {
            new ReportColumn("Grade", 1f),
            new ReportColumn("Ladle", 0.7f),
            new ReportColumn("Start", 0.7f),
            new ReportColumn("Tap Time", 0.7f),
            new ReportColumn("TTT [min]", 0.7f),
            new ReportColumn("Scrap [t]", 0.7f),
            new ReportColumn("Energy [MWh]", 0.8f),
            new ReportColumn("Steel Weight [t]", 0.9f),
            new ReportColumn("LMF Arrive", 0.7f),
            new ReportColumn("LMF Ship", 0.6f),
            new ReportColumn("LMF Last Temp [°F]", 1.1f),
            new ReportColumn("Ladle Open", 0.7f),
            new ReportColumn("Ladle Close", 0.7f),
            new ReportColumn("Super Heat [ºF]", 0.9f),
            new ReportColumn("Billets Weight [t]", 0.9f),
            new ReportColumn("Yield [%]", 0.7f)
        });

        // The tap-to-tap, super-heat and caster-yield thresholds are passed along as well, so the
        // table can compare per-heat values itself.
        return new HeatTableComponent(
            TableTitle("Heats", _data.Heats.Count),
            columns,
            _data.Heats,
            _showHeatStatus,
            _thresholds.EafMaxAverageTapToTap,
            _thresholds.CasterMinAverageSuperHeat,
            _thresholds.CasterTargetYield,
            5.5f);
    }

    private ReportTableComponent CreateProductionTable()
    {
        // Each production row becomes a string array in the same order as the columns below. Heats
        // is an int formatted with the invariant culture; the other numbers go through
        // ReportFormat.
        var rows = _data.Production
            .Select(row => new[]
            {
                row.Grade,
                row.Size,
                ReportFormat.Number(row.BilletLength),
                row.Heats.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ReportFormat.Number(row.ProductionTons),
                ReportFormat.Integer(row.Cuts),
                ReportFormat.Integer(row.Unidentified),
                ReportFormat.Integer(row.Scrapped),
                ReportFormat.Integer(row.Billets)
            })
            .ToArray();

        return new ReportTableComponent(
            TableTitle("Production", _data.Production.Count),
            new[]
            {
                new ReportColumn("Grade", 1.2f),
                new ReportColumn("Size", 0.8f),
                new ReportColumn("Length", 0.7f),
                new ReportColumn("Heats", 0.6f),
                new ReportColumn("Production tons", 1f),
                new ReportColumn("Cuts", 0.6f),
                new ReportColumn("Unidentified", 0.8f),
                new ReportColumn("Scrapped", 0.7f),
                new ReportColumn("Billets", 0.6f)
            },
            rows,
            6f);
    }

    private ReportTableComponent CreateMissedChemistryTable()
    {
        // Elements is reformatted so each ") "-separated entry starts on a new line within its
        // cell.
        var rows = _data.MissedChemistries
            .Select(row => new[]
            {
                row.Heat,
                row.Grade,
                row.Sample,
                FormatOutOfSpecElements(row.Elements),
                ReportFormat.Time(row.ResultsTimeUtc),
                row.Technician,
                row.Comments
            })
            .ToArray();

        return new ReportTableComponent(
            TableTitle("Missed Chemistries", _data.MissedChemistries.Count),
            new[]
            {
                new ReportColumn("Heat", 0.7f),
                new ReportColumn("Grade", 0.8f),
                new ReportColumn("Sample", 0.8f),
                new ReportColumn("Elements", 1f),
                new ReportColumn("Results", 1f),
                new ReportColumn("Technician", 1f),
                new ReportColumn("Comments", 1.6f)
            },
            rows,
            5.5f);
    }

    private ReportTableComponent CreateDelayTable(string title, string asset)
    {
        // Keeps only delays for the given asset, longest first. Ties go to the earlier start, then
        // to the ordinal order of Code, and at most five are kept. For example, two 600-second
        // delays are listed by start time.
        var selected = _data.Delays
            .Where(row => string.Equals(row.Asset, asset, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(row => row.DurationSeconds)
            .ThenBy(row => row.StartUtc)
            .ThenBy(row => row.Code, StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        // Rows and category tags are both built from the same selected array in the same order, so
        // the Nth tag belongs to the Nth row.
        var rows = selected
            .Select(row => new[]
            {
                ReportFormat.Time(row.StartUtc),
                ReportFormat.Time(row.EndUtc),
                ReportFormat.Duration(row.DurationSeconds),
                row.Category,
                row.Code,
                row.Comments
            })
            .ToArray();

        // The title is passed as given, without a row count. The 3 matches the zero-based position
        // of the Category column, as 4 does in the strand-loss table.
        return new ReportTableComponent(
            title,
            new[]
            {
                new ReportColumn("Start", 1f),
                new ReportColumn("End", 1f),
                new ReportColumn("Duration", 0.7f),
                new ReportColumn("Category", 1.1f),
                new ReportColumn("Code", 1.1f),
                new ReportColumn("Comments", 2f)
            },
            rows,
            6f,
            3,
            selected.Select(row => new ReportCategoryTag(row.Category, row.CategoryColor)).ToArray());
    }

    /// <summary>
    /// Unlike the delay tables, strand losses are neither filtered, sorted nor limited here; they
    /// appear in the order the data provides.
    /// </summary>
    private ReportTableComponent CreateStrandLossTable()
    {
        var losses = _data.StrandLosses;
        var rows = losses
            .Select(row => new[]
            {
                ReportFormat.Time(row.StartUtc),
                ReportFormat.Time(row.EndUtc),
                ReportFormat.Duration(row.DurationSeconds),
                row.Strand?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                row.Category,
                row.Code,
                row.Comments
            })
            .ToArray();

        return new ReportTableComponent(
            TableTitle("Strand Losses", losses.Count),
            new[]
            {
                new ReportColumn("Start", 0.8f),
                new ReportColumn("End", 0.8f),
                new ReportColumn("Duration", 0.6f),
                new ReportColumn("Strand", 0.5f),
                new ReportColumn("Category", 1.1f),
                new ReportColumn("Code", 1.1f),
                new ReportColumn("Comments", 2f)
            },
            rows,
            6f,
            4,
            losses.Select(row => new ReportCategoryTag(row.Category, row.CategoryColor)).ToArray());
    }

    /// <summary>
    /// For example, ("Heats", 12) gives "Heats (12)". The invariant culture keeps digit formatting
    /// the same on every server.
    /// </summary>
    private static string TableTitle(string title, int rowCount) =>
        $"{title} ({rowCount.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

    private static string FormatOutOfSpecElements(string elements) =>
        elements.Replace(OutOfSpecElementSeparator, $"){Environment.NewLine}");

    /// <summary>
    /// A counter is marked as an error only when the flag is set and the value is strictly
    /// positive, so zero never turns red.
    /// </summary>
    private static ReportMetric CounterMetric(string label, int value, bool isErrorWhenPositive = false) =>
        new(label, value.ToString(System.Globalization.CultureInfo.InvariantCulture), isErrorWhenPositive && value > 0);

    /// <summary>
    /// Heat counts are never flagged.
    /// </summary>
    private static ReportMetric HeatMetric(int value) => CounterMetric("Heats", value);

    /// <summary>
    /// Widens a plain decimal to a nullable one, so both overloads go through the same check.
    /// </summary>
    private static ReportMetric SummaryMetric(bool hasData, string label, decimal value, string suffix = "", bool isError = false) =>
        SummaryMetric(hasData, label, (decimal?)value, suffix, isError);

    /// <summary>
    /// Without data or a value, the metric shows "-" with no suffix, and no error is possible.
    /// </summary>
    private static ReportMetric SummaryMetric(bool hasData, string label, decimal? value, string suffix = "", bool isError = false) =>
        hasData && value.HasValue
            ? Metric(label, value.Value, suffix, isError)
            : new ReportMetric(label, "-");

    /// <summary>
    /// Rounds to one decimal place with the invariant culture, then adds the suffix. For example,
    /// 87.46 with "%" gives "87.5%".
    /// </summary>
    private static ReportMetric Metric(string label, decimal value, string suffix = "", bool isError = false) =>
        new(label, value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + suffix, isError);

    /// <summary>
    /// The comparison is strict: with a threshold of 60, a value of 60.0 is not flagged, but 60.1
    /// is.
    /// </summary>
    private static bool IsAboveLimit(bool hasData, decimal? value, int threshold) =>
        hasData && value.HasValue && value.Value > threshold;

    /// <summary>
    /// The comparison is strict: a value equal to the target is not flagged.
    /// </summary>
    private static bool IsBelowTarget(bool hasData, decimal? value, int threshold) =>
        hasData && value.HasValue && value.Value < threshold;

    /// <summary>
    /// Returns the container with the style applied, so it can be used with Element() and then
    /// given Text.
    /// </summary>
    private static IContainer SectionHeading(IContainer container) =>
        container.DefaultTextStyle(style => style.Bold().FontSize(12));
}
