// Stand-in for the QuestPDF layout library: text blocks of styled spans, wrapped at words.
using System.Collections.Concurrent;
using System.Globalization;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>Builds one text block from spans; page numbers are filled in on the page they land on.</summary>
public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    internal TextDescriptor()
    {
    }

    /// <summary>Returns the span's own style, which the caller may change in place.</summary>
    public TextStyle Span(string text) => Block.Add(_ => text);

    public TextStyle CurrentPageNumber() => Block.Add(ctx => ctx.Page.ToString(CultureInfo.InvariantCulture));

    public TextStyle TotalPages() => Block.Add(ctx => ctx.Pages.ToString(CultureInfo.InvariantCulture));
}

internal sealed class TextBlock : Element
{
    private readonly List<(Func<Ctx, string> Text, TextStyle Style)> _spans = [];

    public TextStyle Add(Func<Ctx, string> text)
    {
        var style = new TextStyle();
        _spans.Add((text, style));
        return style;
    }

    private sealed class Line
    {
        public readonly List<(string Text, SKFont Font, SKColor Color, float X)> Runs = [];
        public float Width, Trailing, Ascent, Descent;
        /// <summary>The font of the span that gave a line no text, which then sets its height alone.</summary>
        public SKFont? Blank;

        public void Fit(SKFont font)
        {
            Ascent = Math.Max(Ascent, -font.Metrics.Ascent);
            Descent = Math.Max(Descent, font.Metrics.Descent);
        }

        public void Add(string text, SKFont font, SKColor color)
        {
            Fit(font);
            var last = Runs.Count - 1;
            if (last >= 0 && Runs[last].Font == font && Runs[last].Color == color)
                Runs[last] = Runs[last] with { Text = Runs[last].Text + text };
            else
                Runs.Add((text, font, color, Width));
            var advance = font.MeasureText(text);
            var trimmed = text.TrimEnd(' ');
            // Spaces closing the line take no width when the block is measured.
            Trailing = trimmed.Length == 0 ? Trailing + advance : advance - font.MeasureText(trimmed);
            Width += advance;
        }
    }

    /// <summary>Breaks at spaces and at "\n"; a word wider than the line is broken between characters.</summary>
    private List<Line> Layout(float width, Ctx ctx)
    {
        var lines = new List<Line> { new() };
        foreach (var (text, own) in _spans)
        {
            var style = own.Over(ctx.Style);
            var font = Fonts.Get(style);
            var color = SKColor.Parse(style.Color ?? "#000000");
            var paragraphs = text(ctx).Replace("\r", string.Empty).Split('\n');
            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0)
                    lines.Add(new Line());
                lines[^1].Blank ??= font;
                foreach (var word in Words(paragraphs[p]))
                {
                    var token = word;
                    var line = lines[^1];
                    if (line.Runs.Count > 0 && line.Width + font.MeasureText(token.TrimEnd(' ')) > width + Tolerance)
                    {
                        lines.Add(line = new Line());
                        token = token.TrimStart(' ');
                    }
                    while (line.Runs.Count == 0 && font.MeasureText(token.TrimEnd(' ')) > width && token.Length > 1)
                    {
                        var fit = 1;
                        while (fit < token.Length - 1 && font.MeasureText(token[..(fit + 1)]) <= width)
                            fit++;
                        line.Add(token[..fit], font, color);
                        lines.Add(line = new Line());
                        token = token[fit..];
                    }
                    if (token.Length > 0)
                        line.Add(token, font, color);
                }
            }
        }
        // A closing "\n" ends the last line rather than opening an empty one.
        if (lines.Count > 1 && lines[^1].Runs.Count == 0)
            lines.RemoveAt(lines.Count - 1);
        foreach (var line in lines.Where(l => l.Runs.Count == 0 && l.Blank is not null))
            line.Fit(line.Blank!);
        return lines;
    }

    private static IEnumerable<string> Words(string text)
    {
        for (int start = 0, end; start < text.Length; start = end)
        {
            end = start;
            while (end < text.Length && text[end] != ' ')
                end++;
            while (end < text.Length && text[end] == ' ')
                end++;
            yield return text[start..end];
        }
    }

    public override SKSize Measure(float width, Ctx ctx)
    {
        var lines = Layout(width, ctx);
        return new(lines.Max(l => l.Width - l.Trailing), lines.Sum(l => l.Ascent + l.Descent));
    }

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        using var paint = new SKPaint { IsAntialias = true };
        var y = rect.Top;
        foreach (var line in Layout(rect.Width, ctx))
        {
            foreach (var (text, font, color, x) in line.Runs)
            {
                paint.Color = color;
                canvas.DrawText(text, rect.Left + x, y + line.Ascent, font, paint);
            }
            y += line.Ascent + line.Descent;
        }
    }
}

/// <summary>Font names resolve through the system (fontconfig), so a missing family falls back to what the machine has.</summary>
internal static class Fonts
{
    private static readonly ConcurrentDictionary<(string?, int, bool), SKTypeface> Typefaces = new();

    // SKFont is not safe to share between threads, and requests may render reports side by side.
    // Unhinted, linear metrics keep small text from spreading out in the PDF.
    [ThreadStatic]
    private static Dictionary<(SKTypeface, float), SKFont>? _fonts;

    public static SKFont Get(TextStyle style)
    {
        var typeface = Typefaces.GetOrAdd((style.Family, style.Weight ?? 400, style.IsItalic ?? false), key =>
            SKTypeface.FromFamilyName(key.Item1, new SKFontStyle((SKFontStyleWeight)key.Item2, SKFontStyleWidth.Normal,
                key.Item3 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)) ?? SKTypeface.Default);
        var size = style.Size ?? 12;
        _fonts ??= [];
        if (!_fonts.TryGetValue((typeface, size), out var font))
            _fonts[(typeface, size)] = font = new SKFont(typeface, size) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
        return font;
    }
}
