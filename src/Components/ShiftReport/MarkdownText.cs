/*
 * Turns a Markdown string into styled spans appended to one QuestPDF text block, so notes flow
 * inline inside a single text element. Render parses with Markdig's default pipeline and hands
 * each top-level block to RenderBlock, which recurses through lists and quotes and passes heading
 * and paragraph content to RenderInlines. Nested emphasis builds up bold and italic flags until
 * AddSpan writes the literal text, and explicit newline spans separate the blocks.
 */
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using QuestPDF.Fluent;

namespace WELSAVAN.TELBETEC_MS.Components.ShiftReport;

internal static class MarkdownText
{
    public static void Render(TextDescriptor text, string markdown, float fontSize = 7)
    {
        // Null, empty or whitespace-only input adds no spans at all.
        if (string.IsNullOrWhiteSpace(markdown)) return;
        var document = Markdown.Parse(markdown);
        foreach (var block in document)
            RenderBlock(text, block, fontSize);
    }

    private static void RenderBlock(TextDescriptor text, Block block, float fontSize)
    {
        // Any block type not matched below writes nothing.
        switch (block)
        {
            case HeadingBlock heading:
                RenderInlines(text, heading.Inline, fontSize + 1, bold: true);
                text.Span("\n");
                break;
            case ParagraphBlock paragraph:
                RenderInlines(text, paragraph.Inline, fontSize);
                text.Span("\n");
                break;
            case ListBlock list:
                // Ordered and unordered lists both get a bullet; the item's own paragraph then
                // supplies the text and the trailing newline.
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    text.Span("• ").FontSize(fontSize);
                    foreach (var itemBlock in item)
                        RenderBlock(text, itemBlock, fontSize);
                }
                break;
            // This case must stay ahead of the CodeBlock case because a fenced block is also a
            // CodeBlock.
            case FencedCodeBlock code:
                text.Span(code.Lines.ToString()).FontFamily("Courier New").FontSize(fontSize);
                text.Span("\n");
                break;
            case CodeBlock code:
                text.Span(code.Lines.ToString()).FontFamily("Courier New").FontSize(fontSize);
                text.Span("\n");
                break;
            case QuoteBlock quote:
                foreach (var child in quote)
                    RenderBlock(text, child, fontSize);
                break;
        }
    }

    private static void RenderInlines(TextDescriptor text, ContainerInline? container, float fontSize, bool bold = false, bool italic = false)
    {
        if (container is null) return;
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    AddSpan(text, literal.Content.ToString(), fontSize, bold, italic);
                    break;
                // Inline code keeps the base size but ignores any surrounding bold or italic.
                case CodeInline code:
                    text.Span(code.Content).FontFamily("Courier New").FontSize(fontSize);
                    break;
                case EmphasisInline emphasis:
                    // Flags only turn on as nesting deepens: in "**a *b* c**" the outer count of 2
                    // sets bold and the inner count of 1 adds italic, so b renders bold italic.
                    RenderInlines(text, emphasis, fontSize, bold || emphasis.DelimiterCount >= 2, italic || emphasis.DelimiterCount == 1);
                    break;
                case LinkInline link:
                    // Only the link text is rendered; the target URL is dropped.
                    RenderInlines(text, link, fontSize, bold, italic);
                    break;
                // This matches soft breaks as well as hard ones, so line wraps in the source
                // Markdown stay as line breaks.
                case LineBreakInline:
                    text.Span("\n");
                    break;
            }
        }
    }

    private static void AddSpan(TextDescriptor text, string value, float fontSize, bool bold, bool italic)
    {
        var span = text.Span(value).FontSize(fontSize);
        if (bold) span.Bold();
        if (italic) span.Italic();
    }
}
