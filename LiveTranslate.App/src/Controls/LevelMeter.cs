using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LiveTranslate.App.Controls;

/// <summary>
/// A horizontal bar that fills with the input level. Level runs from 0 (silent) to 100 (full
/// scale, 0 dBFS) like the view-model's level values; values outside that range are clamped.
/// </summary>
public sealed class LevelMeter : Control
{
    public static readonly StyledProperty<double> LevelProperty =
        AvaloniaProperty.Register<LevelMeter, double>(nameof(Level));

    public double Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    private static readonly IBrush Track = Brush.Parse("#D9E3EE");
    private static readonly IBrush Normal = Brush.Parse("#11A05B");
    private static readonly IBrush Loud = Brush.Parse("#E0A100");
    private static readonly IBrush Clipping = Brush.Parse("#D92331");

    static LevelMeter()
    {
        AffectsRender<LevelMeter>(LevelProperty);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsFinite(availableSize.Width) ? availableSize.Width : 120,
            double.IsFinite(availableSize.Height) ? Math.Min(availableSize.Height, 8) : 8);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var radius = Bounds.Height / 2;
        context.DrawRectangle(Track, null, new Rect(Bounds.Size), radius, radius);
        var level = double.IsFinite(Level) ? Math.Clamp(Level / 100, 0, 1) : 0;
        if (level <= 0) return;
        // Green up to 70%, amber up to 90%, red above.
        var fill = level > 0.9 ? Clipping : level > 0.7 ? Loud : Normal;
        context.DrawRectangle(fill, null, new Rect(0, 0, Math.Max(Bounds.Height, Bounds.Width * level), Bounds.Height), radius, radius);
    }
}
