// Stand-in for the QuestPDF layout library: the fluent calls that fill container slots.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    internal ColumnDescriptor()
    {
    }

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Holder();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    internal RowDescriptor()
    {
    }

    public void Spacing(float value) => Row.Spacing = value;

    public IContainer RelativeItem() => Add(null);

    public IContainer ConstantItem(float width) => Add(width);

    private Holder Add(float? width)
    {
        var item = new Holder();
        Row.Items.Add((item, width));
        return item;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<float> Weights = [];

    internal TableColumnsDefinitionDescriptor()
    {
    }

    public void RelativeColumn(float width) => Weights.Add(width);
}

/// <summary>Collects the header cells of a table.</summary>
public sealed class TableCellDescriptor
{
    internal readonly List<Cell> Cells = [];

    internal TableCellDescriptor()
    {
    }

    public ITableCellContainer Cell()
    {
        var cell = new Cell();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableColumnsDefinitionDescriptor Columns = new();
    internal readonly TableCellDescriptor HeaderCells = new();
    internal readonly TableCellDescriptor BodyCells = new();

    internal TableDescriptor()
    {
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

    public ITableCellContainer Cell() => BodyCells.Cell();
}

public sealed class LayersDescriptor
{
    internal readonly Layers Layers = new();

    internal LayersDescriptor()
    {
    }

    public IContainer Layer()
    {
        var layer = new Holder();
        Layers.All.Add(layer);
        return layer;
    }

    /// <summary>
    /// In this stub, a second call replaces the primary layer, and with no call the layers measure
    /// as empty. QuestPDF instead requires exactly one primary layer.
    /// </summary>
    public IContainer PrimaryLayer() => Layers.Primary = (Holder)Layer();
}

public sealed class ImageDescriptor
{
    private readonly Picture _picture;

    internal ImageDescriptor(Picture picture) => _picture = picture;

    public void FitWidth() => _picture.FitArea = false;
}

public sealed class SvgImageDescriptor
{
    private readonly Picture _picture;

    internal SvgImageDescriptor(Picture picture) => _picture = picture;

    public void FitArea() => _picture.FitArea = true;
}

public static class ContainerExtensions
{
    /// <summary>Puts the element in the slot and returns it, which for decorators is the slot of their content.</summary>
    private static T Place<T>(IContainer container, T element) where T : Element
    {
        ((Holder)container).Child = element;
        return element;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Place(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Place(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        var columns = descriptor.Columns.Weights.ToArray();
        Place(container, new Table(columns, Elements.Table.Rows(descriptor.HeaderCells.Cells, columns.Length),
            Elements.Table.Rows(descriptor.BodyCells.Cells, columns.Length)));
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((Cell)cell).Span = (int)Math.Max(1, columns);
        return cell;
    }

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
    {
        var descriptor = new LayersDescriptor();
        handler(descriptor);
        Place(container, descriptor.Layers);
    }

    /// <summary>Returns the style of the text's one span.</summary>
    public static TextStyle Text(this IContainer container, string text) => Place(container, new TextBlock()).Add(_ => text);

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Place(container, descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] data) => new(Place(container, new Picture(data)));

    public static SvgImageDescriptor Svg(this IContainer container, string svg) => new(Place(container, new Picture(svg)));

    public static void Component(this IContainer container, IComponent component) => component.Compose(container);

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer PaddingTop(this IContainer container, float value) => Place(container, new Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => Place(container, new Padding(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer container, float value) => Place(container, new Padding(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer container, float value) => Place(container, new Padding(0, 0, value, 0));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Place(container, new Padding(value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Place(container, new Padding(0, value, 0, value));

    // Points are the only unit the stand-in knows.
    public static IContainer BorderTop(this IContainer container, float width, Unit unit = Unit.Point) => Place(container, new Border(0, width, 0, 0));
    public static IContainer BorderBottom(this IContainer container, float width, Unit unit = Unit.Point) => Place(container, new Border(0, 0, 0, width));
    public static IContainer BorderLeft(this IContainer container, float width, Unit unit = Unit.Point) => Place(container, new Border(width, 0, 0, 0));
    public static IContainer BorderRight(this IContainer container, float width, Unit unit = Unit.Point) => Place(container, new Border(0, 0, width, 0));

    /// <summary>Colours the border set by the call just before.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        ((Border)container).Color = color;
        // In this stub this line is reached only when the slot already holds a border, because on
        // any other slot the cast throws. QuestPDF instead wraps the content in a new border.
        return container;
    }

    public static IContainer Background(this IContainer container, string color) => Place(container, new Background(color));
    public static IContainer AlignCenter(this IContainer container) => Place(container, new Align(horizontal: true));
    public static IContainer AlignMiddle(this IContainer container) => Place(container, new Align(horizontal: false));
    public static IContainer Height(this IContainer container, float value) => Place(container, new FixedHeight(value));
    public static IContainer ScaleToFit(this IContainer container) => Place(container, new ScaleToFit());
    public static IContainer ShowEntire(this IContainer container) => Place(container, new ShowEntire());
    public static IContainer EnsureSpace(this IContainer container, float minHeight) => Place(container, new EnsureSpace(minHeight));
    public static void PageBreak(this IContainer container) => Place(container, new PageBreak());
    public static IContainer ShowIf(this IContainer container, Func<PageContext, bool> condition) => Place(container, new ShowIf(condition));

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style) =>
        Place(container, new DefaultStyle(style(new TextStyle())));
}
