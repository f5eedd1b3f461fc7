// Stand-in for the QuestPDF layout library: page sizes and named colours.
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    internal PageSize(float width, float height) => (Width, Height) = (width, height);

    internal float Width { get; }
    internal float Height { get; }
}

public static class PageSizes
{
    /// <summary>210 x 297 mm in points.</summary>
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class Colors
{
    public const string Black = "#000000";
}
