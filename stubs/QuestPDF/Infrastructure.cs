// Stand-in for the QuestPDF layout library: the contracts documents and components are written against.
namespace QuestPDF.Infrastructure;

public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}

/// <summary>Receives the page definitions; the fluent Page extension fills it.</summary>
public interface IDocumentContainer
{
}

public interface IComponent
{
    void Compose(IContainer container);
}

/// <summary>A slot in the layout tree. The fluent extensions fill it with one element and return the slot for that element's content.</summary>
public interface IContainer
{
}

/// <summary>A table cell, the only slot that can span columns.</summary>
public interface ITableCellContainer : IContainer
{
}

/// <summary>The stand-in writes no document metadata, so only the default exists.</summary>
public sealed class DocumentMetadata
{
    private DocumentMetadata()
    {
    }

    public static DocumentMetadata Default { get; } = new();
}

public enum Unit
{
    Point
}

/// <summary>What a ShowIf condition can see of the page its content would land on.</summary>
public sealed class PageContext
{
    internal PageContext(int pageNumber) => PageNumber = pageNumber;

    public int PageNumber { get; }
}

/// <summary>
/// Unset values fall through to the enclosing style, so page, container and span styles cascade.
/// The setters change this style in place and return it, because callers style a span and drop the result.
/// </summary>
public sealed class TextStyle
{
    internal float? Size;
    internal string? Color;
    internal string? Family;
    internal int? Weight;
    internal bool? IsItalic;
    // Letter spacing and font features are kept but not drawn by the stand-in.
    internal float? Spacing;
    internal List<string> Features = [];

    public TextStyle FontSize(float value) { Size = value; return this; }
    public TextStyle FontColor(string value) { Color = value; return this; }
    public TextStyle FontFamily(string value) { Family = value; return this; }
    public TextStyle Bold() { Weight = 700; return this; }
    public TextStyle SemiBold() { Weight = 600; return this; }
    public TextStyle Italic() { IsItalic = true; return this; }
    public TextStyle LetterSpacing(float value) { Spacing = value; return this; }
    public TextStyle EnableFontFeature(string feature) { Features.Add(feature); return this; }

    /// <summary>This style's settings laid over the inherited ones, as a new style.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        Family = Family ?? parent.Family,
        Weight = Weight ?? parent.Weight,
        IsItalic = IsItalic ?? parent.IsItalic,
        Spacing = Spacing ?? parent.Spacing,
        Features = [.. parent.Features, .. Features]
    };
}
