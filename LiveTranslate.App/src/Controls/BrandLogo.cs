/*
 * Draws a fixed brand artwork, a bitmap mark plus a vector wordmark, scaled to fit and centred in
 * the control's bounds. Both assets are loaded once per process into static fields and shared by
 * every instance. Only the wordmark's fill, TextBrush, can vary.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.IO;

namespace LiveTranslate.App.Controls;

public sealed class BrandLogo : Control
{
    public static readonly StyledProperty<IBrush> TextBrushProperty = AvaloniaProperty.Register<BrandLogo, IBrush>(
        nameof(TextBrush),
        Brush.Parse("#071F38"));

    private static readonly Bitmap Mark = new(AssetLoader.Open(new Uri("avares://LiveTranslate.App/Assets/zenlelor-mark.png")));
    private static readonly Geometry Wordmark = LoadWordmark();
    public IBrush TextBrush
    {
        get => GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    static BrandLogo()
    {
        // Registering TextBrush with AffectsRender redraws the control when the brush changes;
        // without it a new brush would stay invisible until some other invalidation.
        AffectsRender<BrandLogo>(TextBrushProperty);
    }

    public BrandLogo()
    {
        AutomationProperties.SetName(this, "ZenleLor — Real-Time AI Interpreter");
    }

    private static Geometry LoadWordmark()
    {
        using var source = new StreamReader(AssetLoader.Open(new Uri("avares://LiveTranslate.App/Assets/zenlelor-wordmark.path")));
        return Geometry.Parse(source.ReadToEnd());
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The artwork is laid out on a 1840×470 design canvas, and the smaller axis ratio keeps
        // its aspect. A 920×470 control gives scale 0.5, x offset 0 and y offset (470−235)/2 =
        // 117.5.
        var scale = Math.Min(Bounds.Width / 1840.0, Bounds.Height / 470.0);
        // A zero width or height yields scale 0, so nothing is drawn.
        if (scale <= 0)
            return;
        using (context.PushTransform(new Matrix(scale, 0, 0, scale, (Bounds.Width - 1840.0 * scale) / 2.0, (Bounds.Height - 470.0 * scale) / 2.0)))
        {
            // The mark fills the left 760×470 of the design canvas, and the wordmark path uses the
            // same coordinates with no outline pen.
            context.DrawImage(Mark, new Rect(0, 0, 760, 470));
            context.DrawGeometry(TextBrush, null, Wordmark);
        }
    }
}
