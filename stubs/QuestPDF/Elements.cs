// Stand-in for the QuestPDF layout library: the element tree the fluent calls build, with page splitting.
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Elements;

/// <summary>The page an element lands on, the page count (0 until known) and the inherited text style.</summary>
internal sealed record Ctx(int Page, int Pages, TextStyle Style);

/// <summary>Head goes on the current page (null: nothing fits there); Tail goes on (null: all placed).</summary>
internal readonly record struct Parts(Element? Head, Element? Tail);

internal abstract class Element
{
    /// <summary>Slack for rounding, so content that fits exactly is not pushed to the next page.</summary>
    protected const float Tolerance = 0.01f;

    /// <summary>The size the element takes at this width, with no limit on height.</summary>
    public abstract SKSize Measure(float width, Ctx ctx);

    public abstract void Draw(SKCanvas canvas, SKRect rect, Ctx ctx);

    /// <summary>
    /// Cuts the element where the page ends. With atTop set nothing sits above it on the page, so
    /// moving it on would not help and it must place something.
    /// </summary>
    public virtual Parts Split(float width, float height, Ctx ctx, bool atTop) => Whole(width, height, ctx, atTop);

    /// <summary>The split of an element that cannot break: it goes whole or moves on.</summary>
    protected Parts Whole(float width, float height, Ctx ctx, bool atTop) =>
        atTop || Measure(width, ctx).Height <= height + Tolerance ? new(this, null) : new(null, this);
}

internal sealed class Empty : Element
{
    public static readonly Empty Instance = new();
    public override SKSize Measure(float width, Ctx ctx) => SKSize.Empty;
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx) { }
}

/// <summary>A container slot: it stands for whatever was put in it, or nothing.</summary>
internal class Holder : Element, IContainer
{
    public Element Child = Empty.Instance;
    public override SKSize Measure(float width, Ctx ctx) => Child.Measure(width, ctx);
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx) => Child.Draw(canvas, rect, ctx);
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) => Child.Split(width, height, ctx, atTop);
}

/// <summary>Wraps its content; when the content breaks, both halves keep the decoration.</summary>
internal abstract class Decorator : Holder
{
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) => Wrap(Child.Split(width, height, ctx, atTop));

    protected Parts Wrap(Parts parts) => new(parts.Head is null ? null : With(parts.Head), parts.Tail is null ? null : With(parts.Tail));

    private Decorator With(Element child)
    {
        var copy = (Decorator)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Decorator
{
    public override SKSize Measure(float width, Ctx ctx)
    {
        var size = Child.Measure(width - left - right, ctx);
        return new(size.Width + left + right, size.Height + top + bottom);
    }

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx) =>
        Child.Draw(canvas, new SKRect(rect.Left + left, rect.Top + top, rect.Right - right, rect.Bottom - bottom), ctx);

    public override Parts Split(float width, float height, Ctx ctx, bool atTop) =>
        Wrap(Child.Split(width - left - right, height - top - bottom, ctx, atTop));
}

/// <summary>Draws inside the edges over its content and takes no room of its own.</summary>
internal sealed class Border(float left, float top, float right, float bottom) : Decorator
{
    public string Color = "#000000";

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        Child.Draw(canvas, rect, ctx);
        using var paint = new SKPaint { Color = SKColor.Parse(Color) };
        canvas.DrawRect(new SKRect(rect.Left, rect.Top, rect.Left + left, rect.Bottom), paint);
        canvas.DrawRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Top + top), paint);
        canvas.DrawRect(new SKRect(rect.Right - right, rect.Top, rect.Right, rect.Bottom), paint);
        canvas.DrawRect(new SKRect(rect.Left, rect.Bottom - bottom, rect.Right, rect.Bottom), paint);
    }
}

internal sealed class Background(string color) : Decorator
{
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(color) };
        canvas.DrawRect(rect, paint);
        Child.Draw(canvas, rect, ctx);
    }
}

internal sealed class DefaultStyle(TextStyle style) : Decorator
{
    private Ctx Inner(Ctx ctx) => ctx with { Style = style.Over(ctx.Style) };
    public override SKSize Measure(float width, Ctx ctx) => Child.Measure(width, Inner(ctx));
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx) => Child.Draw(canvas, rect, Inner(ctx));
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) => Wrap(Child.Split(width, height, Inner(ctx), atTop));
}

/// <summary>Places its content at the content's own width (horizontal) or height (vertical), centred.</summary>
internal sealed class Align(bool horizontal) : Decorator
{
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        var size = Child.Measure(rect.Width, ctx);
        var inner = horizontal
            ? SKRect.Create(rect.Left + (rect.Width - size.Width) / 2, rect.Top, size.Width, rect.Height)
            : SKRect.Create(rect.Left, rect.Top + (rect.Height - size.Height) / 2, rect.Width, size.Height);
        Child.Draw(canvas, inner, ctx);
    }
}

internal sealed class FixedHeight(float height) : Decorator
{
    public override SKSize Measure(float width, Ctx ctx) => new(Child.Measure(width, ctx).Width, height);
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx) => Child.Draw(canvas, SKRect.Create(rect.Left, rect.Top, rect.Width, height), ctx);
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) => Whole(width, height, ctx, atTop);
}

/// <summary>Lays its content out unwrapped and shrinks it when that is wider than the space.</summary>
internal sealed class ScaleToFit : Decorator
{
    private (SKSize Natural, float Scale) Fit(float width, Ctx ctx)
    {
        var natural = Child.Measure(float.PositiveInfinity, ctx);
        return (natural, natural.Width > width ? width / natural.Width : 1);
    }

    public override SKSize Measure(float width, Ctx ctx)
    {
        var (natural, scale) = Fit(width, ctx);
        return new(natural.Width * scale, natural.Height * scale);
    }

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        var (natural, scale) = Fit(rect.Width, ctx);
        canvas.Save();
        canvas.Translate(rect.Left, rect.Top);
        canvas.Scale(scale);
        Child.Draw(canvas, SKRect.Create(natural.Width, rect.Height / scale), ctx);
        canvas.Restore();
    }

    public override Parts Split(float width, float height, Ctx ctx, bool atTop) => Whole(width, height, ctx, atTop);
}

/// <summary>The condition is asked again on every page the content could land on.</summary>
internal sealed class ShowIf(Func<PageContext, bool> condition) : Decorator
{
    private bool Shown(Ctx ctx) => condition(new PageContext(ctx.Page));
    public override SKSize Measure(float width, Ctx ctx) => Shown(ctx) ? Child.Measure(width, ctx) : SKSize.Empty;

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        if (Shown(ctx))
            Child.Draw(canvas, rect, ctx);
    }

    public override Parts Split(float width, float height, Ctx ctx, bool atTop) =>
        Shown(ctx) ? Wrap(Child.Split(width, height, ctx, atTop)) : new(Empty.Instance, null);
}

/// <summary>Moves its content to the next page whole; only content taller than a page breaks.</summary>
internal sealed class ShowEntire : Holder
{
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) =>
        Child.Measure(width, ctx).Height <= height + Tolerance ? new(Child, null)
        : atTop ? Child.Split(width, height, ctx, atTop) : new(null, this);
}

/// <summary>Moves on when less than the minimum height is left and the content does not fit whole.</summary>
internal sealed class EnsureSpace(float minHeight) : Holder
{
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) =>
        !atTop && height < minHeight && Child.Measure(width, ctx).Height > height + Tolerance
            ? new(null, this)
            : Child.Split(width, height, ctx, atTop);
}

/// <summary>Ends the page: nothing is drawn here and an empty remainder starts the next page.</summary>
internal sealed class PageBreak : Element
{
    public override SKSize Measure(float width, Ctx ctx) => SKSize.Empty;
    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx) { }
    public override Parts Split(float width, float height, Ctx ctx, bool atTop) => new(Empty.Instance, Empty.Instance);
}

/// <summary>The primary layer gives the size; every layer is drawn over the same area, in order.</summary>
internal sealed class Layers : Element
{
    public readonly List<Holder> All = [];
    public Holder? Primary;
    public override SKSize Measure(float width, Ctx ctx) => Primary?.Measure(width, ctx) ?? SKSize.Empty;

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        foreach (var layer in All)
            layer.Draw(canvas, rect, ctx);
    }
}

/// <summary>A raster image or an SVG, drawn at its aspect ratio: across the full width, or fitted into the area.</summary>
internal sealed class Picture : Element
{
    private readonly SKSize _size;
    private readonly Action<SKCanvas> _paint;
    // Held so the SVG's picture is not disposed with it.
    private readonly SKSvg? _svg;
    public bool FitArea;

    public Picture(byte[] data)
    {
        var image = SKImage.FromEncodedData(data) ?? throw new ArgumentException("The image data cannot be decoded.", nameof(data));
        _size = new SKSize(image.Width, image.Height);
        _paint = canvas => canvas.DrawImage(image, SKRect.Create(_size), new SKSamplingOptions(SKFilterMode.Linear));
    }

    public Picture(string svg)
    {
        _svg = new SKSvg();
        var picture = _svg.FromSvg(svg) ?? throw new ArgumentException("The SVG cannot be read.", nameof(svg));
        _size = picture.CullRect.Size;
        _paint = canvas => canvas.DrawPicture(picture, -picture.CullRect.Left, -picture.CullRect.Top);
    }

    public override SKSize Measure(float width, Ctx ctx) => new(width, width * _size.Height / _size.Width);

    public override void Draw(SKCanvas canvas, SKRect rect, Ctx ctx)
    {
        var scale = FitArea ? Math.Min(rect.Width / _size.Width, rect.Height / _size.Height) : rect.Width / _size.Width;
        canvas.Save();
        canvas.Translate(rect.MidX - _size.Width * scale / 2, FitArea ? rect.MidY - _size.Height * scale / 2 : rect.Top);
        canvas.Scale(scale);
        _paint(canvas);
        canvas.Restore();
    }
}
