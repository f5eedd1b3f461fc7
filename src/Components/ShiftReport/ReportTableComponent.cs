/*
 * Builds a titled table as a QuestPDF component. The constructors only store the title, the column
 * definitions, the rows and the optional per-row category tags, and Compose builds the layout when
 * the document calls it. With no rows, Compose shows the title above the shared NoData
 * placeholder. Otherwise the title spans every column ahead of the column headers, and the body is
 * filled cell by cell. Category cells get a colour chip, non-blank cells in the Comments column
 * are rendered as Markdown, and all other cells are plain text.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

/// <summary>
/// A titled table of preformatted text rows, composed like HeatTableComponent: the title sits in the
/// table header so it repeats with the column headers when the table breaks across pages.
/// </summary>
internal sealed class ReportTableComponent : IComponent
{
    /// <summary>
    /// Compared exactly, case included, with each column's Header, so only a column headed exactly
    /// like this gets Markdown.
    /// </summary>
    private const string CommentsColumnHeader = "Comments";
    /// <summary>
    /// The chip is a square of this size, and the gap below separates it from the category name.
    /// </summary>
    private const float CategoryChipSize = 5f;
    private const float CategoryContentSpacing = 3f;

    private readonly string _title;
    private readonly IReadOnlyList<ReportColumn> _columns;
    private readonly IReadOnlyList<string?[]> _rows;
    private readonly float _fontSize;
    /// <summary>
    /// The four-argument constructor leaves this null, so no column index equals it and no chips
    /// are drawn.
    /// </summary>
    private readonly int? _categoryColumnIndex;
    private readonly IReadOnlyList<ReportCategoryTag> _categoryTags;

    public ReportTableComponent(string title, IReadOnlyList<ReportColumn> columns, IReadOnlyList<string?[]> rows, float fontSize)
        : this(title, columns, rows, fontSize, null, Array.Empty<ReportCategoryTag>())
    {
    }

    /// <summary>
    /// Tag i belongs to row i; the category column's cells show the tag's colour before its name.
    /// </summary>
    public ReportTableComponent(
        string title,
        IReadOnlyList<ReportColumn> columns,
        IReadOnlyList<string?[]> rows,
        float fontSize,
        int? categoryColumnIndex,
        IReadOnlyList<ReportCategoryTag> categoryTags)
    {
        _title = title;
        _columns = columns;
        _rows = rows;
        _fontSize = fontSize;
        _categoryColumnIndex = categoryColumnIndex;
        _categoryTags = categoryTags;
    }

    /// <summary>
    /// Shown in place of a table or chart that has nothing to show.
    /// </summary>
    public static void NoData(IContainer container)
    {
        container
            .Background(ReportTheme.Secondary)
            .PaddingVertical(8)
            .AlignCenter()
            .Text("No data available")
            .FontSize(8)
            .Italic()
            .FontColor(ReportTheme.Muted);
    }

    public void Compose(IContainer container)
    {
        // EnsureSpace(70) pushes the whole block to the next page when less than 70 is left and
        // the block does not fit there, so the title is not left alone at a page foot.
        container.EnsureSpace(70).Column(column =>
        {
            // An empty table has no table header to hold its title, so the title becomes a plain
            // column item above the placeholder.
            if (_rows.Count == 0)
            {
                column.Spacing(ReportLayout.TitleContentSpacing);
                column.Item().Text(_title).FontSize(12).Bold();
                column.Item().Element(NoData);
                return;
            }

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(definition =>
                {
                    foreach (var reportColumn in _columns)
                        definition.RelativeColumn(reportColumn.Width);
                });

                table.Header(header =>
                {
                    // The title cell spans every column and fills the first header row, so the
                    // column header cells start on a new row.
                    header.Cell().ColumnSpan((uint)_columns.Count)
                        .PaddingBottom(ReportLayout.TitleContentSpacing)
                        .Text(_title)
                        .FontSize(12)
                        .Bold();
                    foreach (var reportColumn in _columns)
                        header.Cell().Element(HeatTableComponent.HeaderCell).Text(reportColumn.Header)
                            .FontSize(_fontSize).SemiBold();
                });

                for (var rowIndex = 0; rowIndex < _rows.Count; rowIndex++)
                {
                    var values = _rows[rowIndex];
                    // Each row adds exactly one cell per column, so the next row starts in the
                    // first column. Missing values give null and extra values are dropped. For
                    // example, with 4 columns, a 3-value row passes null to the last cell.
                    for (var index = 0; index < _columns.Count; index++)
                    {
                        var cell = table.Cell().Element(HeatTableComponent.BodyCell);
                        var text = index < values.Length ? values[index] : null;
                        // Tags pair with rows by index. A row past the end of the tag list falls
                        // through to the Markdown or plain-text branches, even in the category
                        // column.
                        if (index == _categoryColumnIndex && rowIndex < _categoryTags.Count)
                            ComposeCategory(cell, _categoryTags[rowIndex], ReportFormat.CellValue(text));
                        // Comments are the rows' free text, which may carry Markdown.
                        else if (_columns[index].Header == CommentsColumnHeader && !string.IsNullOrWhiteSpace(text))
                            cell.Text(comments => MarkdownText.Render(comments, text, _fontSize));
                        else
                            cell.Text(ReportFormat.CellValue(text)).FontSize(_fontSize);
                    }
                }
            });
        });
    }

    /// <summary>
    /// The chip takes a fixed width, and the name gets the rest of the cell's width.
    /// </summary>
    private void ComposeCategory(IContainer container, ReportCategoryTag tag, string name)
    {
        container.Row(row =>
        {
            row.Spacing(CategoryContentSpacing);
            // A category without a colour (NULL in the database) gets no chip.
            if (!string.IsNullOrWhiteSpace(tag.Color))
                row.ConstantItem(CategoryChipSize).AlignMiddle().Height(CategoryChipSize).Background(tag.Color);
            row.RelativeItem().Text(name).FontSize(_fontSize);
        });
    }
}
