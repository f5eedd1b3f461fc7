// Stand-in for the QuestPDF layout library: columns, rows and tables, the elements that share out space.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>Stacks its items with spacing between them and breaks between items at a page end.</summary>
internal sealed class Column : Element
{
    public readonly List<Element> Items = [];
    public float Spacing;

    /// <summary>Items of zero height get no spacing, so hidden items leave no gap.</summary>
    private IEnumerable<(Element Item, float Top, SKSize Size)> Place(IEnumerable<Element> items, float width, Ctx ctx)
    {
        var y = 0f;
        var first = true;
        foreach (var item in items)
        {
            var size = item.Measure(width, ctx);
            if (size.Height > 0 && !first)
                y += Spacing;
            yield return (item, y, size);
            y += size.Height;
            first &= size.Height <= 0;
        }
    }

    public override SKSize Measure(float width, Ctx ctx)
    {
        var placed = Place(Items, width, ctx).ToList();
        return placed.Count == 0 ? SKSize.Empty : new(placed.Max(p => p.Size.Width), placed[^1].Top + placed[^1].Size.Height);
    }

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        foreach (var (item, top, size) in Place(Items, rect.Width, ctx))
            item.Draw(canvas, SKRect.Create(rect.Left, rect.Top + top, rect.Width, size.Height), ctx);
    }

    public override Parts Split(float width, float height, Ctx ctx, bool atTop)
    {
        var head = new Column { Spacing = Spacing };
        var used = 0f;
        for (var index = 0; index < Items.Count; index++)
        {
            var gap = used > 0 ? Spacing : 0;
            var parts = Items[index].Split(width, height - used - gap, ctx, atTop && used <= 0);
            if (parts.Head is not null)
            {
                head.Items.Add(parts.Head);
                var itemHeight = parts.Head.Measure(width, ctx).Height;
                used += itemHeight > 0 ? gap + itemHeight : 0;
            }
            if (parts.Head is null || parts.Tail is not null)
            {
                var tail = new Column { Spacing = Spacing };
                tail.Items.Add(parts.Tail ?? Items[index]);
                tail.Items.AddRange(Items.Skip(index + 1));
                return new(head.Items.Count > 0 ? head : null, tail);
            }
        }
        return new(this, null);
    }
}

/// <summary>Constant items take their width; relative items share what is left after them and the spacing.</summary>
internal sealed class Row : Element
{
    public readonly List<(Holder Item, float? Constant)> Items = [];
    public float Spacing;

    private float[] Widths(float width)
    {
        var relative = Items.Count(i => i.Constant is null);
        var rest = Math.Max(0, width - Items.Sum(i => i.Constant ?? 0) - Spacing * Math.Max(0, Items.Count - 1));
        return Items.Select(i => i.Constant ?? rest / relative).ToArray();
    }

    public override SKSize Measure(float width, Ctx ctx)
    {
        var widths = Widths(width);
        var height = Items.Select((item, i) => item.Item.Measure(widths[i], ctx).Height).DefaultIfEmpty(0).Max();
        return new(Items.Any(i => i.Constant is null) ? width : widths.Sum() + Spacing * Math.Max(0, Items.Count - 1), height);
    }

    /// <summary>Every item gets the row's full height, so borders and backgrounds line up.</summary>
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        var widths = Widths(rect.Width);
        var x = rect.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(canvas, SKRect.Create(x, rect.Top, widths[i], rect.Height), ctx);
            x += widths[i] + Spacing;
        }
    }
}

internal sealed class Cell : Holder, ITableCellContainer
{
    public int Span = 1;
}

/// <summary>
/// Columns share the width by weight; cells fill rows left to right. At a page end the table breaks
/// between rows and its header rows repeat on the next page.
/// </summary>
internal sealed class Table(float[] columns, List<Cell[]> header, List<Cell[]> body) : Element
{
    /// <summary>Groups cells into rows, starting a new row when the next cell would not fit.</summary>
    public static List<Cell[]> Rows(IEnumerable<Cell> cells, int columnCount)
    {
        var rows = new List<Cell[]>();
        var row = new List<Cell>();
        var used = 0;
        foreach (var cell in cells)
        {
            if (used + cell.Span > columnCount && row.Count > 0)
            {
                rows.Add([.. row]);
                row.Clear();
                used = 0;
            }
            row.Add(cell);
            used += cell.Span;
        }
        if (row.Count > 0)
            rows.Add([.. row]);
        return rows;
    }

    private IEnumerable<(Cell Cell, float Left, float Width)> Layout(Cell[] row, float width)
    {
        var total = columns.Sum();
        var column = 0;
        foreach (var cell in row)
        {
            var end = Math.Min(columns.Length, column + cell.Span);
            var left = width * columns[..column].Sum() / total;
            yield return (cell, left, width * columns[..end].Sum() / total - left);
            column = end;
        }
    }

    private float Height(Cell[] row, float width, Ctx ctx) =>
        Layout(row, width).Select(c => c.Cell.Measure(c.Width, ctx).Height).DefaultIfEmpty(0).Max();

    public override SKSize Measure(float width, Ctx ctx) => new(width, header.Concat(body).Sum(row => Height(row, width, ctx)));

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        var y = rect.Top;
        foreach (var row in header.Concat(body))
        {
            var height = Height(row, rect.Width, ctx);
            foreach (var (cell, left, width) in Layout(row, rect.Width))
                cell.Draw(canvas, SKRect.Create(rect.Left + left, y, width, height), ctx);
            y += height;
        }
    }

    public override Parts Split(float width, float height, Ctx ctx, bool atTop)
    {
        var used = header.Sum(row => Height(row, width, ctx));
        var count = 0;
        while (count < body.Count && (used += Height(body[count], width, ctx)) <= height + Tolerance)
            count++;
        if (count == body.Count)
            return new(this, null);
        if (count == 0 && !atTop)
            return new(null, this);
        // At the top of a page a row taller than the page still goes, so the table moves on.
        count = Math.Max(count, 1);
        return new(new Table(columns, header, body[..count]), count < body.Count ? new Table(columns, header, body[count..]) : null);
    }
}
