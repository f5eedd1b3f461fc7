// Stand-in for the QuestPDF layout library: page definitions and PDF output through SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginX, MarginY;
    internal TextStyle Style = new();
    internal readonly Holder HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    internal PageDescriptor()
    {
    }

    public void Size(PageSize size) => PageSize = size;
    public void MarginHorizontal(float value) => MarginX = value;
    public void MarginVertical(float value) => MarginY = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = [];
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
    }

    /// <summary>
    /// Lays every page out before drawing any, because the footer's "Page N of M" needs the page
    /// count. Header and footer repeat on each page; the content flows on until all of it is placed.
    /// </summary>
    public static void GeneratePdf(this IDocument document, Stream stream)
    {
        var container = new DocumentContainer();
        document.Compose(container);

        var pages = new List<(PageDescriptor Page, Element Content)>();
        foreach (var page in container.Pages)
        {
            Element? rest = page.ContentSlot;
            while (rest is not null)
            {
                var ctx = new Ctx(pages.Count + 1, 0, page.Style);
                var width = page.PageSize.Width - 2 * page.MarginX;
                var parts = rest.Split(width, ContentHeight(page, width, ctx), ctx, atTop: true);
                pages.Add((page, parts.Head ?? Empty.Instance));
                rest = parts.Tail;
            }
        }

        using var pdf = SKDocument.CreatePdf(stream);
        for (var index = 0; index < pages.Count; index++)
        {
            var (page, content) = pages[index];
            var ctx = new Ctx(index + 1, pages.Count, page.Style);
            var (left, top) = (page.MarginX, page.MarginY);
            var right = page.PageSize.Width - page.MarginX;
            var bottom = page.PageSize.Height - page.MarginY;
            var header = page.HeaderSlot.Measure(right - left, ctx).Height;
            var footer = page.FooterSlot.Measure(right - left, ctx).Height;
            var canvas = pdf.BeginPage(page.PageSize.Width, page.PageSize.Height);
            page.HeaderSlot.Draw(canvas, new SKRect(left, top, right, top + header), ctx);
            // Content taller than a whole page is cut off rather than drawn over the footer.
            var area = new SKRect(left, top + header, right, bottom - footer);
            canvas.Save();
            // Unlike this stub, QuestPDF does not clip such content: an element that cannot fit
            // even on an empty page makes it throw a layout exception.
            canvas.ClipRect(area);
            content.Draw(canvas, area, ctx);
            canvas.Restore();
            page.FooterSlot.Draw(canvas, new SKRect(left, bottom - footer, right, bottom), ctx);
            pdf.EndPage();
        }
        pdf.Close();
    }

    private static float ContentHeight(PageDescriptor page, float width, Ctx ctx) =>
        page.PageSize.Height - 2 * page.MarginY - page.HeaderSlot.Measure(width, ctx).Height - page.FooterSlot.Measure(width, ctx).Height;
}
