/*
 * Draws a small flag-style badge for a language inside a 36×26 design grid that is scaled and
 * centered into the control's bounds. Render maps a few Vietnamese language names to two-letter
 * codes, clips to a rounded rectangle or an ellipse, paints a white base, then draws the artwork
 * for that code, falling back to a globe for any other value. Star and Trigram are helpers that
 * draw in the same grid coordinates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LiveTranslate.App.Controls;

/// <summary>
/// Native board-flag artwork for the languages offered by LiveTranslate.
/// Unknown languages get a world-language globe.
/// </summary>
public sealed class LanguageFlag : Control
{
    /// <summary>
    /// Defaults to "VI". Either a two-letter code or one of the Vietnamese names matched in Render
    /// is accepted.
    /// </summary>
    public static readonly StyledProperty<string> LanguageProperty =
        AvaloniaProperty.Register<LanguageFlag, string>(nameof(Language), "VI");

    public string Language
    {
        get => GetValue(LanguageProperty);
        set => SetValue(LanguageProperty, value);
    }

    static LanguageFlag()
    {
        // Without this, changing Language would not trigger a redraw.
        AffectsRender<LanguageFlag>(LanguageProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Codes pass through unchanged, so "EN" and "Tiếng Anh" render the same badge.
        var language = Language switch
        {
            "Tiếng Việt" => "VI",
            "Tiếng Anh" => "EN",
            "Tiếng Nhật" => "JA",
            "Tiếng Hàn" => "KO",
            "Tiếng Trung" => "ZH",
            "Tiếng Thái" => "TH",
            "Tiếng Pháp" => "FR",
            _ => Language
        };
        var circular = language is "EN" or "TH";
        var vectorSize = Math.Min(Bounds.Width, Bounds.Height);
        // Uniform scale that fits the 36×26 grid. For example, bounds of 72×52 give scale 2, and
        // the badge fills the control exactly.
        var scale = Math.Min(Bounds.Width / 36, Bounds.Height / 26);
        // Circular badges are squeezed into a square of the shorter side, so the 36×26 ellipse
        // below becomes a circle. At 72×52 the x scale is 52/36, the y scale is 2, and the x
        // offset is 10.
        var symbolWidth = circular ? vectorSize : 36 * scale;
        var symbolHeight = circular ? vectorSize : 26 * scale;
        using var _ = context.PushTransform(new Matrix(
            symbolWidth / 36, 0,
            0, symbolHeight / 26,
            (Bounds.Width - symbolWidth) / 2,
            (Bounds.Height - symbolHeight) / 2));

        // Inset by 0.3 so the 0.6-wide outline drawn at the end stays inside the grid.
        Geometry border = circular
            ? new EllipseGeometry(new Rect(0.3, 0.3, 35.4, 25.4))
            : new RectangleGeometry(new Rect(0.3, 0.3, 35.4, 25.4), 4, 4);
        using var __ = context.PushGeometryClip(border);

        void Rect(string color, double x, double y, double w, double h)
        {
            context.DrawRectangle(Brush.Parse(color), null, new Rect(x, y, w, h));
        }

        // White base shows through wherever a case leaves gaps, such as the middle band of "FR".
        Rect("White", 0, 0, 36, 26);

        switch (language)
        {
            case "VI":
                Rect("#E51C23", 0, 0, 36, 26);
                Star(context, 18, 13, 8, "#FFDF00");
                break;
            case "JA":
                context.DrawEllipse(Brush.Parse("#D80032"), null, new Point(18, 13), 7, 7);
                break;
            case "EN":
                // Stripe takes the values 0, 2, … 12, giving seven 2-unit bands at y 0, 4, … 24.
                // The white base fills the bands in between.
                for (var stripe = 0; stripe < 13; stripe += 2)
                    Rect("#D8273A", 0, stripe * 2, 36, 2);
                Rect("#19468C", 0, 0, 16, 14);
                // Nine rows of dots alternate between 6 and 5 dots. Odd rows are shifted by half a
                // step (1.25) to stagger them.
                for (var y = 0; y < 9; y++)
                    for (var x = 0; x < (y % 2 == 0 ? 6 : 5); x++)
                        context.DrawEllipse((IBrush)Brushes.White, null,
                            new Point(1.4 + x * 2.5 + (y % 2) * 1.25, 1.2 + y * 1.45), 0.4, 0.4);
                break;
            case "ZH":
                Rect("#E91B24", 0, 0, 36, 26);
                Star(context, 8, 8, 4, "#FFE14A");
                Star(context, 15, 4, 1.4, "#FFE14A");
                Star(context, 18, 8, 1.4, "#FFE14A");
                Star(context, 18, 12, 1.4, "#FFE14A");
                Star(context, 15, 15, 1.4, "#FFE14A");
                break;
            case "TH":
                Rect("#C51B31", 0, 0, 36, 4);
                Rect("#C51B31", 0, 22, 36, 4);
                Rect("#243B82", 0, 8, 36, 10);
                break;
            case "FR":
                Rect("#16418B", 0, 0, 12, 26);
                Rect("#EF3340", 24, 0, 12, 26);
                break;
            case "KO":
                context.DrawEllipse(Brush.Parse("#CD2E3A"), null, new Point(18, 13), 6.5, 6.5);
                context.DrawGeometry(Brush.Parse("#0047A0"), null,
                    Geometry.Parse("M11.5,13 A6.5,6.5 0 0 0 24.5,13 C24.5,8.7 18,8.7 18,13 C18,17.3 11.5,17.3 11.5,13 Z"));
                Trigram(context, 7, 6, -55, 0);
                Trigram(context, 29, 6, 55, 0b101);
                Trigram(context, 7, 20, 55, 0b010);
                Trigram(context, 29, 20, -55, 0b111);
                break;
            default:
                Rect("#EAF3FF", 0, 0, 36, 26);
                context.DrawEllipse(null, new Pen(Brush.Parse("#2782CB"), 1.5), new Point(18, 13), 9, 9);
                context.DrawEllipse(null, new Pen(Brush.Parse("#2782CB"), 1), new Point(18, 13), 4.5, 9);
                Rect("#2782CB", 9, 12.5, 18, 1);
                break;
        }

        // The outline is drawn last so it sits on top of every case's fill.
        context.DrawGeometry(null, new Pen(Brush.Parse("#DFE7EF"), 0.6), border);
    }

    private static void Trigram(DrawingContext context, double x, double y, double angle, int brokenBars)
    {
        // Rotation is applied about the origin and then moved to (x, y), so each trigram turns
        // about its own center.
        using var _ = context.PushTransform(Matrix.CreateRotation(angle * Math.PI / 180) * Matrix.CreateTranslation(x, y));
        for (var bar = 0; bar < 3; bar++)
        {
            var top = -2.5 + bar * 1.8;
            // Bit n of brokenBars splits bar n, with bit 0 being the top bar. For example, 0b101
            // breaks the top and bottom bars and leaves the middle one solid.
            if ((brokenBars & (1 << bar)) == 0)
                context.DrawRectangle(Brushes.Black, null, new Rect(-3.5, top, 7, 1.1));
            else
            {
                // The two halves leave a 1.2-unit gap centered on the origin.
                context.DrawRectangle(Brushes.Black, null, new Rect(-3.5, top, 2.9, 1.1));
                context.DrawRectangle(Brushes.Black, null, new Rect(0.6, top, 2.9, 1.1));
            }
        }
    }

    private static void Star(DrawingContext context, double x, double y, double radius, string color)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            for (var i = 0; i < 10; i++)
            {
                // The ten vertices are spaced 36° apart, starting straight up because y points
                // down. Even vertices use the full radius and odd ones 40% of it, forming a
                // five-pointed star.
                var angle = -Math.PI / 2 + i * Math.PI / 5;
                var r = i % 2 == 0 ? radius : radius * 0.4;
                var point = new Point(x + Math.Cos(angle) * r, y + Math.Sin(angle) * r);
                if (i == 0) ctx.BeginFigure(point, true);
                else ctx.LineTo(point);
            }
            ctx.EndFigure(true);
        }
        context.DrawGeometry(Brush.Parse(color), null, geometry);
    }
}
