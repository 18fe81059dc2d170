/*
 * Draws a row of rounded, vertically centred bars from the latest peak amplitudes in Values. Each
 * peak is mapped on a decibel scale to a bar height. The number of bars follows the control's
 * width. The newest samples fill bars from the left, and bars with no positive peak are drawn as
 * short placeholders in the Empty brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LiveTranslate.App.Controls;

public sealed class AudioEnvelope : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<AudioEnvelope, IReadOnlyList<double>?>(nameof(Values));
    public static readonly StyledProperty<IBrush> StrokeProperty =
        AvaloniaProperty.Register<AudioEnvelope, IBrush>(nameof(Stroke), Brush.Parse("#0785FF"));

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    private static readonly IBrush Empty = Brush.Parse("#D9E3EE");

    static AudioEnvelope()
    {
        // Assigning Values or Stroke invalidates the visual; changing items inside an already
        // assigned list does not by itself trigger a redraw.
        AffectsRender<AudioEnvelope>(ValuesProperty, StrokeProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        // One bar per 8 pixels, between 1 and 80 bars: a 400-pixel width gives 50 bars on an
        // 8-pixel step.
        var count = Math.Clamp((int)(Bounds.Width / 8), 1, 80);
        var visibleCount = Math.Min(Values?.Count ?? 0, count);
        // Takes the tail of Values: with 120 values and 50 bars, indices 70 to 119 are drawn; with
        // 20 values, bars from index 20 onward get zero.
        var startIndex = Math.Max(0, (Values?.Count ?? 0) - visibleCount);
        var step = Bounds.Width / count;

        for (var index = 0; index < count; index++)
        {
            var peak = index < visibleCount ? Values![startIndex + index] : 0;
            if (!double.IsFinite(peak))
                peak = 0;

            // Map the 60 dB visible window linearly instead of a per-bar
            // square root: equal amplitude steps produce equal height steps,
            // while -60 dBFS or below remains a visible hairline.
            var normalized = peak <= 0
                ? 0
                : Math.Clamp((20 * Math.Log10(Math.Min(peak, 1)) + 60) / 60, 0, 1);
            // A peak of 0.1 is -20 dBFS, giving (-20+60)/60 ≈ 0.67 of the height; the 2-pixel
            // floor keeps a bar visible at zero.
            var barHeight = Math.Max(2, normalized * Bounds.Height);
            var barWidth = Math.Min(5, step * 0.6);
            context.DrawRectangle(
                peak > 0 ? Stroke : Empty,
                null,
                new Rect(index * step + (step - barWidth) / 2, (Bounds.Height - barHeight) / 2, barWidth, barHeight),
                barWidth / 2,
                barWidth / 2);
        }
    }
}
