/*
 * Keeps a window's size, minimum size and position inside the working area of its current screen.
 * Fit turns the pixel area into scaled units, clamps the size and then clamps the pixel position.
 * Attach reruns Fit through Restore on window and screen events.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace LiveTranslate.App.Controls;

public static class WindowWorkArea
{
    public readonly record struct Placement(Size Size, Size Minimum, PixelPoint Position);

    public static Placement Fit(
        PixelRect area,
        double scaling,
        Size size,
        Size minimum,
        PixelPoint position)
    {
        // Zero or non-finite scaling would make the divisions below infinite or NaN.
        if (area.Width <= 0 || area.Height <= 0 || !double.IsFinite(scaling) || scaling <= 0)
            throw new ArgumentOutOfRangeException(nameof(area));

        // Example: a 1920x1080 area at scaling 1.5 gives 1280x720 units.
        var workArea = new Size(Math.Floor(area.Width / scaling), Math.Floor(area.Height / scaling));
        // Lowering the minimum to the work area keeps each Clamp lower bound at or below its upper
        // bound, since Math.Clamp throws otherwise.
        var effectiveMinimum = new Size(Math.Min(minimum.Width, workArea.Width),
            Math.Min(minimum.Height, workArea.Height));
        var fitted = new Size(Math.Clamp(size.Width, effectiveMinimum.Width, workArea.Width),
            Math.Clamp(size.Height, effectiveMinimum.Height, workArea.Height));
        // The upper bound uses the window's pixel width rounded up. A fitted width of 1280 at
        // scaling 1.5 is 1920 pixels, so left clamps to area.X.
        var left = Math.Clamp(position.X, area.X, area.Right - (int)Math.Ceiling(fitted.Width * scaling));
        var top = Math.Clamp(position.Y, area.Y, area.Bottom - (int)Math.Ceiling(fitted.Height * scaling));

        return new Placement(fitted, effectiveMinimum, new PixelPoint(left, top));
    }

    public static void Attach(Window window)
    {
        var screens = window.Screens;
        // Captured once, so a later larger screen can restore a minimum that a small screen
        // lowered.
        var originalMinimum = new Size(window.MinWidth, window.MinHeight);
        PixelRect? previousArea = null;
        double previousScaling = 0;
        var updating = false;

        void Restore(object? sender, EventArgs args)
        {
            // Setting Position inside Restore raises PositionChanged, and this flag stops that
            // event from re-entering Restore.
            if (updating || !window.IsVisible)
                return;

            var screen = screens.ScreenFromWindow(window) ?? screens.Primary;
            // Moves within the same area and scaling end here without refitting.
            if (screen is null || previousArea == screen.WorkingArea && previousScaling == screen.Scaling)
                return;

            updating = true;
            try
            {
                previousArea = screen.WorkingArea;
                previousScaling = screen.Scaling;
                var placement = Fit(screen.WorkingArea, screen.Scaling,
                    new Size(window.Width, window.Height), originalMinimum, window.Position);

                window.MinWidth = placement.Minimum.Width;
                window.MinHeight = placement.Minimum.Height;
                // Maximized or minimized windows only get the new minimum.
                if (window.WindowState == WindowState.Normal)
                {
                    window.Width = placement.Size.Width;
                    window.Height = placement.Size.Height;
                    window.Position = placement.Position;
                }
            }
            finally
            {
                updating = false;
            }
        }

        void StateChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property != Window.WindowStateProperty || window.WindowState != WindowState.Normal)
                return;

            // Clearing the cache forces a refit when the window returns to Normal, even on an
            // unchanged screen.
            previousArea = null;
            Restore(sender, EventArgs.Empty);
        }

        window.Opened += Restore;
        window.ScalingChanged += Restore;
        window.PositionChanged += Restore;
        window.PropertyChanged += StateChanged;
        screens.Changed += Restore;
        window.Closed += (_, _) =>
        {
            window.Opened -= Restore;
            window.ScalingChanged -= Restore;
            window.PositionChanged -= Restore;
            window.PropertyChanged -= StateChanged;
            screens.Changed -= Restore;
        };
    }
}
