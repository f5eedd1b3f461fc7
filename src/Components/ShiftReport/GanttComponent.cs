/*
 * Renders one shift's processes, events and strand losses as a Gantt chart on a SkiaSharp bitmap
 * and places it in a QuestPDF container as a PNG. Compose sizes the canvas from the fixed asset
 * rows, draws the hourly timeline, decides which process owns each event, and then draws each row:
 * process bars in the upper part, events on labelled lanes, and strand losses on the caster lanes.
 * While drawing, the rows fill two shared collections: delay colours by category, and which
 * justified states appeared among strand losses. If either collection is non-empty, a legend is
 * laid out and drawn below the chart on a taller bitmap. Every time value is mapped by Position
 * onto the span between ChartLeft and the right margin, and anything outside the shift window is
 * clipped.
 */
using System.Globalization;
using WELSAVAN.TELBETEC_MS.Models.ShiftReport;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

internal sealed class GanttComponent : IComponent
{
    /// <summary>
    /// Compared against the AssetId of processes and events to decide which row each item is drawn
    /// in.
    /// </summary>
    private const int EafAssetId = 11, LmfAssetId = 12, CasterAssetId = 13;
    /// <summary>
    /// Pixel layout of the chart. The x range from ChartLeft to CanvasWidth - ChartRight (110 to
    /// 1575, so 1465 px wide) is the time axis, and the 110 px to its left hold the asset and lane
    /// labels. ChartTop leaves room for the date header drawn at y 31 and the hour labels drawn at
    /// y 55.
    /// </summary>
    private const int CanvasWidth = 1600, ChartLeft = 110, ChartRight = 25, ChartTop = 65, ChartBottom = 15;
    private const float LegendInset = 12f;
    private const float LegendRowHeight = 24f, LegendSwatchSize = 12f, LegendSwatchGap = 8f;
    private const float LegendEntryGap = 18f, LegendTopGap = 10f, LegendBottomGap = 10f;
    private const float AssetLabelX = 12f, LaneLabelX = 28f;
    /// <summary>
    /// Row heights in pixels. With the three rows below, the chart is 65 + 150 + 150 + 250 + 15 =
    /// 630 px tall.
    /// </summary>
    private const int StandardRowHeight = 150, CasterRowHeight = 250;
    private const float ProcessBarInset = 6f, ProcessCornerRadius = 5f, EventHeight = 11f;
    /// <summary>
    /// Process fill colours: a heat name starting with "1", any other heat name, and a missing heat
    /// name (see HeatColor).
    /// </summary>
    private const string LinkedHeatOneColor = "#dae8fc", LinkedHeatColor = "#B2DFDB", UnlinkedHeatColor = "#e9ecef";
    private const string EventBorderColor = "#707175", GridColor = "#D5D5D5";
    private const string StrandLossBackgroundColor = "#111111";
    private const string StrandLossJustifiedColor = "#FFD600";
    private const string StrandLossUndeclaredColor = "#E53935";
    private const float StrandLossStripeSpacing = 8f, StrandLossStripeWidth = 4f, StrandLossMinimumWidth = 1f;
    /// <summary>
    /// Fixed row order from top to bottom. Each lane Code is matched case-insensitively against an
    /// event's EventCode, or against a strand loss's strand number written as text, so only strands
    /// 1 to 5 have a lane.
    /// </summary>
    private static readonly AssetRow[] Rows =
    {
        new(EafAssetId, "EAF", StandardRowHeight, new[] { new EventLane("H", "Heatings"), new EventLane("D", "Delays") }),
        new(LmfAssetId, "LMF", StandardRowHeight, new[] { new EventLane("H", "Heatings") }),
        new(CasterAssetId, "Caster", CasterRowHeight, new[]
        {
            new EventLane("1", "Strand 1"),
            new EventLane("2", "Strand 2"),
            new EventLane("3", "Strand 3"),
            new EventLane("4", "Strand 4"),
            new EventLane("5", "Strand 5"),
            new EventLane("D", "Delays")
        })
    };
    private readonly GanttData _data;
    private readonly DateTime _shiftStartUtc;
    private readonly DateTime _shiftEndUtc;

    /// <summary>
    /// Both shift bounds pass through NormalizeUtc, which relabels non-UTC kinds as UTC without
    /// shifting the clock value.
    /// </summary>
    public GanttComponent(GanttData data, DateTime shiftStartUtc, DateTime shiftEndUtc)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _shiftStartUtc = NormalizeUtc(shiftStartUtc);
        _shiftEndUtc = NormalizeUtc(shiftEndUtc);
    }

    public void Compose(IContainer container)
    {
        // An empty or inverted window would make the divisor in Position zero or negative, so the
        // no-data output is used instead.
        if (_shiftEndUtc <= _shiftStartUtc)
        {
            ReportTableComponent.NoData(container);
            return;
        }
        var chartHeight = ChartTop + Rows.Sum(row => row.Height) + ChartBottom;

        using var bitmap = new SKBitmap(CanvasWidth, chartHeight);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        DrawTimeline(canvas, chartHeight);
        // Ownership must be settled before any row is drawn, because DrawRow only draws events
        // that are mapped to one of its processes.
        var eventOwners = AssignEventOwners();
        // Shared across all rows. A delay category keeps the first colour drawn for it, and
        // because the comparer ignores case, names that differ only in case share one entry.
        var delayColors = new Dictionary<string, SKColor>(StringComparer.OrdinalIgnoreCase);
        // Holds true and/or false, depending on whether drawn strand losses had a delay code. It
        // decides which "Strand Losses" legend entries appear.
        var drawnLossCodeStates = new HashSet<bool>();
        var rowTop = (float)ChartTop;
        foreach (var row in Rows)
        {
            DrawRow(canvas, row, rowTop, eventOwners, delayColors, drawnLossCodeStates);
            rowTop += row.Height;
        }
        using var boundaryPaint = CreateStrokePaint(SKColors.Gray, 1f);
        canvas.DrawLine(0f, rowTop, CanvasWidth - ChartRight, rowTop, boundaryPaint);

        // Nothing needs a legend, so the chart bitmap is emitted at its own size.
        if (delayColors.Count == 0 && drawnLossCodeStates.Count == 0)
        {
            AddImage(container, bitmap);
            return;
        }

        using var font = CreateFont(16f);
        using var labelPaint = CreateTextPaint(SKColors.Black);
        var delayItems = delayColors
            .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => new DelayLegendItem(entry.Key, entry.Value))
            .ToArray();
        var strandLossItems = StrandLossLegend(drawnLossCodeStates);
        // legendHeight counts from the top of the canvas, because LayoutLegend starts placing at
        // chartHeight. The new bitmap therefore holds both the copied chart and the legend beneath
        // it.
        var (headings, placements, legendHeight) = LayoutLegend(delayItems, strandLossItems, chartHeight, font, labelPaint);
        using var legendBitmap = new SKBitmap(CanvasWidth, legendHeight);
        using var legendCanvas = new SKCanvas(legendBitmap);
        legendCanvas.Clear(SKColors.White);
        legendCanvas.DrawBitmap(bitmap, 0f, 0f);
        DrawLegend(legendCanvas, headings, placements, font, labelPaint);
        AddImage(container, legendBitmap);

    }
    /// <summary>
    /// Builds the strand loss legend entries, justified first, with only the states that were
    /// actually drawn. The result is empty when the set is empty.
    /// </summary>
    private static IReadOnlyList<DelayLegendItem> StrandLossLegend(ISet<bool> drawnLossCodeStates)
    {
        var items = new List<DelayLegendItem>();
        if (drawnLossCodeStates.Contains(true))
        {
            items.Add(new DelayLegendItem("Justified", SKColor.Parse(StrandLossJustifiedColor)));
        }

        if (drawnLossCodeStates.Contains(false))
        {
            items.Add(new DelayLegendItem("Not Justified", SKColor.Parse(StrandLossUndeclaredColor)));
        }

        return items;
    }

    /// <summary>
    /// Encodes the bitmap as PNG and scales the image to the container's width, so the 1600 px
    /// canvas shrinks or grows to fit the page.
    /// </summary>
    private static void AddImage(IContainer container, SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        container.Image(data.ToArray()).FitWidth();
    }

    /// <summary>
    /// Draws one vertical grid line and one time label per whole UTC hour inside the shift. A date
    /// header is added at the first hour and at every hour where the date returned by
    /// ReportFormat.Eastern changes.
    /// </summary>
    private void DrawTimeline(SKCanvas canvas, int canvasHeight)
    {
        using var gridPaint = CreateStrokePaint(SKColor.Parse(GridColor), 1f);
        using var textPaint = CreateTextPaint(SKColors.Black);
        using var font = CreateFont(15f);
        using var headerFont = CreateFont(15f, SKFontStyle.Bold);
        // Truncates the start to its hour. A start of 06:30 gives 06:00, which is before the
        // start, so the loop begins at 07:00. A start of exactly 06:00 is kept as is.
        var hour = new DateTime(_shiftStartUtc.Year, _shiftStartUtc.Month, _shiftStartUtc.Day,
            _shiftStartUtc.Hour, 0, 0, DateTimeKind.Utc);
        if (hour < _shiftStartUtc)
        {
            hour = hour.AddHours(1);
        }

        DateTime? lastDrawnLocalDate = null;
        // The end is inclusive, so a shift ending on the hour gets a line and a label at its right
        // edge.
        for (var current = hour; current <= _shiftEndUtc; current = current.AddHours(1))
        {
            var x = Position(current);
            canvas.DrawLine(x, ChartTop, x, canvasHeight - ChartBottom, gridPaint);

            var eastern = ReportFormat.Eastern(current);
            if (lastDrawnLocalDate is null || eastern.Date != lastDrawnLocalDate.Value.Date)
            {
                DrawRightBoundedText(canvas, eastern.ToString("ddd, MMM d", CultureInfo.InvariantCulture), x + 3f, 31f, headerFont, textPaint);
            }

            var time = FormatGanttTime(current);
            var timeWidth = font.MeasureText(time, textPaint);
            // A label at the exact shift end is right-aligned to its grid line so it ends at the
            // line. Every other label starts 3 px right of its line, but is pulled left if it
            // would pass the right margin.
            var timeX = current == _shiftEndUtc ? x - timeWidth : Math.Min(x + 3f, CanvasWidth - ChartRight - timeWidth);
            canvas.DrawText(time, timeX, 55f, font, textPaint);
            lastDrawnLocalDate = eastern.Date;
        }
    }

    /// <summary>
    /// Draws one asset row: its frame and labels, the process bars, the events grouped under their
    /// owning processes, and, for the caster, the strand losses. It also records delay colours and
    /// loss states for the legend.
    /// </summary>
    private void DrawRow(SKCanvas canvas, AssetRow row, float rowTop, IReadOnlyDictionary<GanttEvent, int> eventOwners, IDictionary<string, SKColor> delayColors, ISet<bool> drawnLossCodeStates)
    {
        using var gridPaint = CreateStrokePaint(SKColors.Gray, 1f);
        using var assetFont = CreateFont(20f, SKFontStyle.Bold);
        using var laneFont = CreateFont(12f);
        using var textPaint = CreateTextPaint(SKColors.Black);

        canvas.DrawLine(0, rowTop, CanvasWidth - ChartRight, rowTop, gridPaint);
        canvas.DrawLine(ChartLeft, rowTop, ChartLeft, rowTop + row.Height, gridPaint);
        canvas.DrawText(row.Label, AssetLabelX, rowTop + LaneLabelX, assetFont, textPaint);
        // The caster gives its top 30% to process bars and the next 60% to its six lanes (25 px
        // each, out of 250). Other rows give half to bars and 40% to lanes. For example, EAF has
        // two 30 px lanes out of 150.
        var eventHalfHeight = row.AssetId == CasterAssetId ? row.Height * 0.3f : row.Height * 0.5f;
        var laneTop = rowTop + eventHalfHeight;
        var laneAreaHeight = row.AssetId == CasterAssetId ? row.Height * 0.6f : row.Height * 0.4f;
        var laneHeight = laneAreaHeight / row.Lanes.Count;
        for (var index = 0; index < row.Lanes.Count; index++)
        {
            // Lane lines sit at the centre of each lane slot. For caster lane 0 this is rowTop +
            // 75 + 12.5.
            var y = laneTop + (laneHeight * (index + 0.5f));
            canvas.DrawLine(ChartLeft, y, CanvasWidth - ChartRight, y, gridPaint);
            canvas.DrawText(row.Lanes[index].Label, LaneLabelX, y + 4f, laneFont, textPaint);
        }

        // Bars are sorted by start time, then by id, so overlapping bars always stack in the same
        // order, with later ones painted over earlier ones.
        var processes = _data.Processes.Where(process => process.AssetId == row.AssetId)
            .OrderBy(process => NormalizeUtc(process.StartUtc)).ThenBy(process => process.ProcessId).ToArray();
        foreach (var process in processes)
        {
            DrawProcess(canvas, process, rowTop + ProcessBarInset, eventHalfHeight - ProcessBarInset * 2);
        }

        // Events are drawn after all bars, in a second pass. This keeps any bar from covering an
        // event lane in this row.
        foreach (var process in processes)
        {
            // The long tie-breaker chain gives every event a fixed drawing order. This matters
            // because later events paint over earlier ones, and the first delay drawn in a
            // category sets that category's legend colour.
            var events = _data.Events.Where(ganttEvent => ganttEvent.AssetId == row.AssetId
                    && eventOwners.TryGetValue(ganttEvent, out var owner) && owner == process.ProcessId)
                .OrderBy(ganttEvent => NormalizeUtc(ganttEvent.StartUtc))
                .ThenBy(ganttEvent => ganttEvent.SourceEventId, StringComparer.Ordinal)
                .ThenBy(ganttEvent => NormalizeUtc(ganttEvent.EndUtc))
                .ThenBy(ganttEvent => ganttEvent.EventCode, StringComparer.Ordinal)
                .ThenBy(ganttEvent => ganttEvent.Color, StringComparer.Ordinal)
                .ThenBy(ganttEvent => ganttEvent.AssetId)
                .ThenBy(ganttEvent => ganttEvent.ProcessId)
                .ThenBy(ganttEvent => ganttEvent.DelayId)
                .ThenBy(ganttEvent => ganttEvent.Duration, StringComparer.Ordinal)
                .ThenBy(ganttEvent => ganttEvent.Comments, StringComparer.Ordinal)
                .ThenBy(ganttEvent => ganttEvent.DelayCodeName, StringComparer.Ordinal);
            foreach (var ganttEvent in events)
            {
                var laneIndex = FindLaneIndex(row, ganttEvent.EventCode);
                // An event whose code has no lane in this row, for example a "D" event on LMF, is
                // skipped.
                if (laneIndex < 0)
                {
                    continue;
                }

                var laneY = laneTop + (laneHeight * (laneIndex + 0.5f));
                var color = DrawEvent(canvas, ganttEvent, laneY);
                // Only delays that were actually drawn contribute to the legend. DrawEvent returns
                // null for events that lie outside the shift.
                if (color is not null && ganttEvent.EventCode.Equals("D", StringComparison.OrdinalIgnoreCase))
                {
                    var delayName = string.IsNullOrWhiteSpace(ganttEvent.DelayCategoryName)
                        ? "No Classified"
                        : ganttEvent.DelayCategoryName.Trim();
                    delayColors.TryAdd(delayName, color.Value);
                }
            }
        }

        DrawStrandLosses(canvas, row, laneTop, laneHeight, drawnLossCodeStates);
    }

    /// <summary>
    /// Draws each caster strand loss as a striped bar on its strand's lane, clipped to the shift
    /// window. The stripe colour shows whether a delay code was recorded.
    /// </summary>
    private void DrawStrandLosses(SKCanvas canvas, AssetRow row, float laneAreaTop, float laneHeight, ISet<bool> drawnLossCodeStates)
    {
        if (row.AssetId != CasterAssetId)
        {
            return;
        }

        using var background = new SKPaint { Color = SKColor.Parse(StrandLossBackgroundColor) };
        using var stripe = new SKPaint { IsAntialias = true };
        foreach (var loss in _data.StrandLosses)
        {
            var laneIndex = FindLaneIndex(row, loss.Strand.ToString(CultureInfo.InvariantCulture));
            if (laneIndex < 0)
            {
                continue;
            }

            var start = Max(NormalizeUtc(loss.StartUtc), _shiftStartUtc);
            var end = Min(NormalizeUtc(loss.EndUtc), _shiftEndUtc);
            if (end <= start)
            {
                continue;
            }

            var left = Position(start);
            // A loss that is visible but very short is widened to at least 1 px so it stays
            // visible. The right edge is capped at the chart's right margin.
            var right = Math.Min(CanvasWidth - ChartRight, Math.Max(Position(end), left + StrandLossMinimumWidth));
            if (right <= left)
            {
                continue;
            }

            var y = laneAreaTop + (laneHeight * (laneIndex + 0.5f));
            var rect = new SKRect(left, y - EventHeight / 2f, right, y + EventHeight / 2f);
            var hasDelayCode = !string.IsNullOrWhiteSpace(loss.DelayCodeName);
            stripe.Color = SKColor.Parse(hasDelayCode ? StrandLossJustifiedColor : StrandLossUndeclaredColor);
            DrawStrandLossStripes(canvas, rect, background, stripe);
            // The state is only added after the loss has been drawn, so the legend never lists a
            // state that is not on the chart.
            drawnLossCodeStates.Add(hasDelayCode);
        }
    }

    /// <summary>
    /// Fills the rectangle with the dark background, then paints slanted parallelograms 4 px wide
    /// every 8 px. The clip keeps stripes inside the rectangle, and Save/Restore drops that clip
    /// afterwards. The legend swatches reuse this method.
    /// </summary>
    private static void DrawStrandLossStripes(SKCanvas canvas, SKRect rect, SKPaint background, SKPaint stripe)
    {
        canvas.Save();
        canvas.ClipRect(rect);
        canvas.DrawRect(rect, background);
        const float slant = EventHeight;
        // Starting one slant width left of the rectangle makes the first stripe's lower part reach
        // the left edge, so the bottom-left corner is not left bare. The slant equals EventHeight,
        // which gives roughly 45-degree stripes on 11 px bars.
        for (var x = rect.Left - slant; x < rect.Right; x += StrandLossStripeSpacing)
        {
            using var path = new SKPath();
            path.MoveTo(x, rect.Top);
            path.LineTo(x + StrandLossStripeWidth, rect.Top);
            path.LineTo(x + StrandLossStripeWidth + slant, rect.Bottom);
            path.LineTo(x + slant, rect.Bottom);
            path.Close();
            canvas.DrawPath(path, stripe);
        }
        canvas.Restore();
    }

    /// <summary>
    /// Draws a process as a rounded bar limited to the shift window, filled by heat, with a centred
    /// label. A side where the process runs past the shift gets square corners and no border, so
    /// the bar looks continuous beyond the edge.
    /// </summary>
    private void DrawProcess(SKCanvas canvas, GanttProcess process, float top, float height)
    {
        var start = NormalizeUtc(process.StartUtc);
        var end = NormalizeUtc(process.EndUtc);
        var visibleStart = start < _shiftStartUtc ? _shiftStartUtc : start;
        var visibleEnd = end > _shiftEndUtc ? _shiftEndUtc : end;
        if (visibleEnd <= visibleStart) return;
        var rect = new SKRect(Position(visibleStart), top, Position(visibleEnd), top + height);
        bool openLeft = start < _shiftStartUtc, openRight = end > _shiftEndUtc;
        using var path = CreateRoundedRectPath(rect, ProcessCornerRadius, openLeft, openRight);
        using var fillPaint = new SKPaint { Color = HeatColor(process.HeatName), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var borderPaint = CreateStrokePaint(SKColors.Black, 1f);
        canvas.DrawPath(path, fillPaint);
        DrawClippedBorder(canvas, rect, path, borderPaint, openLeft, openRight);
        var isUnlinked = string.IsNullOrWhiteSpace(process.HeatName);
        var text = isUnlinked ? "Unlinked" : process.HeatName;
        // Only processes with code "L" get a treatment suffix, and only from treatment 2 on. A
        // missing TreatmentNumber counts as 1, so "A123" with treatment 2 becomes "A123 T2".
        if (string.Equals(process.ProcessCode, "L", StringComparison.OrdinalIgnoreCase) && process.TreatmentNumber.GetValueOrDefault(1) > 1) text += $" T{process.TreatmentNumber}";
        using var font = CreateFont(16f, SKFontStyle.Bold); using var textPaint = CreateTextPaint(SKColors.Black);
        DrawProcessLabel(canvas, rect, text, isUnlinked, font, textPaint);
    }

    /// <summary>
    /// Draws an event bar centred on its lane and returns its fill colour, or null if no part falls
    /// in the shift. Colours that are missing or cannot be parsed fall back to blue.
    /// </summary>
    private SKColor? DrawEvent(SKCanvas canvas, GanttEvent ganttEvent, float laneY)
    {
        var start = NormalizeUtc(ganttEvent.StartUtc);
        var end = NormalizeUtc(ganttEvent.EndUtc);
        var visibleStart = Max(start, _shiftStartUtc);
        var visibleEnd = Min(end, _shiftEndUtc);
        if (visibleEnd <= visibleStart) return null;
        var rect = new SKRect(Position(visibleStart), laneY - EventHeight / 2, Position(visibleEnd), laneY + EventHeight / 2);
        bool delay = ganttEvent.EventCode.Equals("D", StringComparison.OrdinalIgnoreCase);
        // Only delays get rounded ends and open sides. Other events are square and keep a full
        // border even where the shift window cuts them.
        bool openLeft = delay && start < _shiftStartUtc, openRight = delay && end > _shiftEndUtc;
        using var path = CreateRoundedRectPath(rect, delay ? 3 : 0, openLeft, openRight);
        var color = ParseColor(ganttEvent.Color, SKColors.Blue);
        using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        using var border = CreateStrokePaint(SKColor.Parse(EventBorderColor), 1f);
        canvas.DrawPath(path, paint);
        DrawClippedBorder(canvas, rect, path, border, openLeft, openRight);
        return color;
    }

    /// <summary>
    /// Lays out the legend left to right in rows, with a "Delays:" section followed by a "Strand
    /// Losses:" section. It returns heading and swatch positions in canvas coordinates and the
    /// total canvas height needed. A row grows to 24 px times the line count of its tallest wrapped
    /// item.
    /// </summary>
    private static (IReadOnlyList<LegendHeading>, IReadOnlyList<LegendPlacement>, int) LayoutLegend(
        IReadOnlyList<DelayLegendItem> delays, IReadOnlyList<DelayLegendItem> strandLosses,
        int chartHeight, SKFont font, SKPaint paint)
    {
        var headings = new List<LegendHeading>();
        var placements = new List<LegendPlacement>();
        var right = CanvasWidth - LegendInset;
        // The widest a single item's text can be on an empty row: 1600 - 12 - 12 - 12 - 8 = 1556
        // px.
        var textWidth = right - LegendInset - LegendSwatchSize - LegendSwatchGap;
        var top = chartHeight + LegendTopGap;
        var x = LegendInset;
        var maxRowHeight = LegendRowHeight;

        foreach (var (prefix, items, striped) in new[]
        {
            ("Delays:", delays, false),
            ("Strand Losses:", strandLosses, true)
        })
        {
            if (items.Count == 0)
            {
                continue;
            }
            var prefixWidth = font.MeasureText(prefix, paint);
            var firstLines = WrapLegendText(items[0].Category, textWidth, font, paint);
            var firstItemWidth = LegendSwatchSize + LegendSwatchGap
                + firstLines.Max(line => font.MeasureText(line, paint));
            // The heading moves to a new row together with its first item when both would not fit
            // after earlier content, so a heading never ends a row alone.
            if (x > LegendInset && x + prefixWidth + LegendEntryGap + firstItemWidth > right)
            {
                top += maxRowHeight;
                maxRowHeight = LegendRowHeight;
                x = LegendInset;
            }

            headings.Add(new LegendHeading(prefix, x, top));
            x += prefixWidth + LegendEntryGap;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var lines = WrapLegendText(item.Category, textWidth, font, paint);
                var textBlockWidth = lines.Max(line => font.MeasureText(line, paint));
                var itemWidth = LegendSwatchSize + LegendSwatchGap + textBlockWidth;
                // Items after the first wrap to a new row when they overflow. The first item stays
                // beside its heading even if that row is short.
                if (i > 0 && x + itemWidth > right)
                {
                    top += maxRowHeight;
                    maxRowHeight = LegendRowHeight;
                    x = LegendInset;
                }
                if (x + itemWidth > right)
                {
                    // Wrap to the width left on this row when the item still overflows it.
                    var availableTextWidth = right - x - LegendSwatchSize - LegendSwatchGap;
                    lines = WrapLegendText(item.Category, availableTextWidth, font, paint);
                    textBlockWidth = lines.Max(line => font.MeasureText(line, paint));
                    itemWidth = LegendSwatchSize + LegendSwatchGap + textBlockWidth;
                }

                // Striped marks strand loss entries, so their swatches use the same striped
                // pattern as the chart bars.
                placements.Add(new LegendPlacement(item.Color, lines, x, top, striped));
                maxRowHeight = Math.Max(maxRowHeight, lines.Count * LegendRowHeight);
                x += itemWidth + LegendEntryGap;
            }
        }

        // Adds the height of the last row and the bottom gap, then rounds up to whole pixels.
        return (headings, placements, (int)Math.Ceiling(top + maxRowHeight + LegendBottomGap));
    }

    /// <summary>
    /// Greedy word wrap. It repeatedly takes the longest prefix that fits, at least one character,
    /// and breaks it at the last space inside that prefix. If no space is found after index 0, it
    /// breaks mid-word. Text that already fits comes back as one line.
    /// </summary>
    private static IReadOnlyList<string> WrapLegendText(string text, float maxWidth, SKFont font, SKPaint paint)
    {
        var lines = new List<string>();
        while (font.MeasureText(text, paint) > maxWidth)
        {
            var fit = 1;
            while (fit < text.Length && font.MeasureText(text[..(fit + 1)], paint) <= maxWidth)
            {
                fit++;
            }

            // Searches indices fit-1 down to 0. For example, if "Mechanical Failure" only fits up
            // to "Mechanical Fai" (fit 14), it splits at index 10, giving "Mechanical" and
            // "Failure".
            var split = text.LastIndexOf(' ', fit - 1, fit);
            if (split <= 0)
            {
                split = fit;
            }
            lines.Add(text[..split].TrimEnd());
            text = text[split..].TrimStart();
        }
        lines.Add(text);
        return lines;
    }

    /// <summary>
    /// Draws headings and swatches at the positions from LayoutLegend. Text baselines are 17 px
    /// below each row top, swatches start 3 px below it, and each wrapped line sits 24 px lower
    /// than the one before.
    /// </summary>
    private static void DrawLegend(SKCanvas canvas, IReadOnlyList<LegendHeading> headings,
        IReadOnlyList<LegendPlacement> placements, SKFont font, SKPaint paint)
    {
        foreach (var heading in headings)
        {
            canvas.DrawText(heading.Text, heading.X, heading.Top + 17f, font, paint);
        }
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var border = CreateStrokePaint(SKColors.Gray, 1f);
        using var background = new SKPaint { Color = SKColor.Parse(StrandLossBackgroundColor) };
        foreach (var item in placements)
        {
            var rect = new SKRect(item.X, item.Top + 3f, item.X + LegendSwatchSize, item.Top + 3f + LegendSwatchSize);
            fill.Color = item.Color;
            if (item.Striped)
                DrawStrandLossStripes(canvas, rect, background, fill);
            else
                canvas.DrawRect(rect, fill);
            // A grey outline is drawn over every swatch, so very light colours still show against
            // the white background.
            canvas.DrawRect(rect, border);
            for (var i = 0; i < item.Lines.Count; i++)
            {
                canvas.DrawText(item.Lines[i], item.X + LegendSwatchSize + LegendSwatchGap, item.Top + 17f + i * LegendRowHeight, font, paint);
            }
        }
    }

    /// <summary>
    /// Maps each event to the id of the process it is drawn under. An event with an explicit
    /// ProcessId is only mapped if that process exists on the same asset. Otherwise it has no owner
    /// and is not drawn, with no fallback to timing.
    /// </summary>
    private IReadOnlyDictionary<GanttEvent, int> AssignEventOwners()
    {
        var owners = new Dictionary<GanttEvent, int>();
        foreach (var ganttEvent in _data.Events)
        {
            if (ganttEvent.ProcessId is int processId)
            {
                var directOwner = _data.Processes.FirstOrDefault(process =>
                    process.ProcessId == processId && process.AssetId == ganttEvent.AssetId);
                if (directOwner is not null)
                {
                    owners[ganttEvent] = directOwner.ProcessId;
                }
                continue;
            }

            // Events without a ProcessId go to the same-asset process with the largest time
            // overlap. Ties go to the smallest gap, then the earliest start, then the lowest id.
            // If the asset has no processes, the event stays unowned.
            var temporalOwner = _data.Processes
                .Where(process => process.AssetId == ganttEvent.AssetId)
                .OrderByDescending(process => OverlapTicks(process, ganttEvent))
                .ThenBy(process => DistanceTicks(process, ganttEvent))
                .ThenBy(process => NormalizeUtc(process.StartUtc))
                .ThenBy(process => process.ProcessId)
                .FirstOrDefault();
            if (temporalOwner is not null)
            {
                owners[ganttEvent] = temporalOwner.ProcessId;
            }
        }
        return owners;
    }

    /// <summary>
    /// Maps a time linearly onto the chart's x axis. In an 8-hour shift, a time 2 hours in gives
    /// 0.25 × 1465 + 110 = 476.25. Times outside the shift map beyond the chart edges, which is why
    /// callers clip first.
    /// </summary>
    private float Position(DateTime utc)
    {
        var ratio = (NormalizeUtc(utc) - _shiftStartUtc).TotalSeconds / (_shiftEndUtc - _shiftStartUtc).TotalSeconds;
        const float chartWidth = CanvasWidth - ChartLeft - ChartRight;
        return ChartLeft + (float)ratio * chartWidth;
    }
    /// <summary>
    /// Overlap of the process and event intervals in ticks. Disjoint intervals give 0.
    /// </summary>
    private static long OverlapTicks(GanttProcess process, GanttEvent ganttEvent)
    {
        var start = Max(NormalizeUtc(process.StartUtc), NormalizeUtc(ganttEvent.StartUtc));
        var end = Min(NormalizeUtc(process.EndUtc), NormalizeUtc(ganttEvent.EndUtc));
        return Math.Max(0, (end - start).Ticks);
    }

    /// <summary>
    /// Gap in ticks between the two intervals, or 0 when they touch or overlap. It is used only to
    /// break ties among processes that have equal overlap.
    /// </summary>
    private static long DistanceTicks(GanttProcess process, GanttEvent ganttEvent)
    {
        var processStart = NormalizeUtc(process.StartUtc);
        var processEnd = NormalizeUtc(process.EndUtc);
        var eventStart = NormalizeUtc(ganttEvent.StartUtc);
        var eventEnd = NormalizeUtc(ganttEvent.EndUtc);
        if (eventEnd < processStart) return (processStart - eventEnd).Ticks;
        if (eventStart > processEnd) return (eventStart - processEnd).Ticks;
        return 0;
    }
    /// <summary>
    /// Centres a process label in its bar. If the text does not fit within the bar width minus the
    /// insets, it falls back to "U" for unlinked bars or the last two characters of the name. Even
    /// the fallback is clipped to the bar.
    /// </summary>
    private static void DrawProcessLabel(SKCanvas canvas, SKRect rect, string text,
        bool isUnlinked, SKFont font, SKPaint paint)
    {
        var availableWidth = rect.Width - ProcessBarInset * 2;
        var label = availableWidth > 0 && font.MeasureText(text, paint) <= availableWidth
            ? text
            : isUnlinked
                ? "U"
                : text[Math.Max(0, text.Length - 2)..];
        var width = font.MeasureText(label, paint);
        var metrics = font.Metrics;
        // Ascent is negative in Skia metrics, so this baseline centres the glyphs' vertical extent
        // on the middle of the bar.
        var baseline = rect.MidY - (metrics.Ascent + metrics.Descent) / 2;
        canvas.Save();
        canvas.ClipRect(rect);
        canvas.DrawText(label, rect.MidX - width / 2, baseline, font, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Removes characters from the end until the text plus "..." fits. It returns an empty string
    /// when not even "..." fits.
    /// </summary>
    private static string FitText(string text, float width, SKFont font, SKPaint paint)
    {
        if (font.MeasureText(text, paint) <= width) return text;
        var length = text.Length;
        while (length > 0 && font.MeasureText(text[..length] + "...", paint) > width) length--;
        return length <= 0 ? string.Empty : text[..length] + "...";
    }

    /// <summary>
    /// Keeps the date header from running past the chart's right margin by shortening it, or
    /// skipping it when nothing fits.
    /// </summary>
    private static void DrawRightBoundedText(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint)
    {
        var maximumWidth = CanvasWidth - ChartRight - x;
        var fitted = FitText(text, maximumWidth, font, paint);
        if (fitted.Length > 0) canvas.DrawText(fitted, x, y, font, paint);
    }

    /// <summary>
    /// Strokes the bar outline with the clip pulled in by one stroke width on each open side. This
    /// hides that vertical edge, so the bar reads as continuing past the shift boundary.
    /// </summary>
    private static void DrawClippedBorder(SKCanvas canvas, SKRect rect, SKPath path, SKPaint paint,
        bool openLeft, bool openRight)
    {
        canvas.Save();
        var inset = paint.StrokeWidth;
        canvas.ClipRect(new SKRect(openLeft ? rect.Left + inset : rect.Left, rect.Top,
            openRight ? rect.Right - inset : rect.Right, rect.Bottom));
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    private static SKPath CreateRoundedRectPath(SKRect rect, float radius, bool openLeft, bool openRight)
    {
        var roundRect = new SKRoundRect();
        // Skia orders the radii upper-left, upper-right, lower-right, lower-left. An open side
        // therefore squares both of its corners.
        roundRect.SetRectRadii(rect, [new SKPoint(openLeft ? 0 : radius, openLeft ? 0 : radius),
            new SKPoint(openRight ? 0 : radius, openRight ? 0 : radius),
            new SKPoint(openRight ? 0 : radius, openRight ? 0 : radius),
            new SKPoint(openLeft ? 0 : radius, openLeft ? 0 : radius)]);
        var path = new SKPath();
        path.AddRoundRect(roundRect);
        return path;
    }

    private static SKPaint CreateStrokePaint(SKColor color, float width)
        => new() { Color = color, StrokeWidth = width, IsAntialias = true, Style = SKPaintStyle.Stroke };

    private static SKPaint CreateTextPaint(SKColor color) => new() { Color = color, IsAntialias = true };

    private static SKFont CreateFont(float size, SKFontStyle? style = null)
        => new(SKTypeface.FromFamilyName("Arial", style ?? SKFontStyle.Normal), size);

    /// <summary>
    /// Picks the process fill colour. Blank names get the unlinked colour, and names beginning with
    /// "1" are told apart from all other linked heats.
    /// </summary>
    private static SKColor HeatColor(string? heatName)
    {
        if (string.IsNullOrWhiteSpace(heatName))
        {
            return SKColor.Parse(UnlinkedHeatColor);
        }
        return SKColor.Parse(heatName.StartsWith("1", StringComparison.Ordinal)
            ? LinkedHeatOneColor
            : LinkedHeatColor);
    }

    private static SKColor ParseColor(string? color, SKColor fallback)
        => string.IsNullOrWhiteSpace(color) || !SKColor.TryParse(color, out var parsed) ? fallback : parsed;

    /// <summary>
    /// Returns the first lane whose code matches case-insensitively, or -1 when no lane matches.
    /// Callers skip the item in that case.
    /// </summary>
    private static int FindLaneIndex(AssetRow row, string eventCode)
    {
        for (var index = 0; index < row.Lanes.Count; index++)
        {
            if (string.Equals(row.Lanes[index].Code, eventCode, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// Hour labels show the time from ReportFormat.Eastern as 24-hour "HH:mm", not UTC.
    /// </summary>
    private static string FormatGanttTime(DateTime utc) => ReportFormat.Eastern(NormalizeUtc(utc)).ToString("HH:mm", CultureInfo.InvariantCulture);
    private static DateTime Min(DateTime left, DateTime right) => left <= right ? left : right;
    private static DateTime Max(DateTime left, DateTime right) => left >= right ? left : right;

    /// <summary>
    /// Describes one chart row. Height is in pixels, and the order of Lanes sets the lane order
    /// from top to bottom.
    /// </summary>
    private sealed record AssetRow(int AssetId, string Label, int Height, IReadOnlyList<EventLane> Lanes);
    private sealed record EventLane(string Code, string Label);
    private sealed record DelayLegendItem(string Category, SKColor Color);
    private sealed record LegendHeading(string Text, float X, float Top);
    /// <summary>
    /// One legend entry. X and Top are canvas coordinates of its row's top-left, and Lines holds
    /// the wrapped text with one entry per 24 px line.
    /// </summary>
    private sealed record LegendPlacement(SKColor Color, IReadOnlyList<string> Lines, float X, float Top, bool Striped);
}
