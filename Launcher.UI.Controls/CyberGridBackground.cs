/*
 * Fills the control's whole area with a dark brush, then draws a faint 8-unit grid and a stronger
 * 80-unit grid over it on each render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Launcher.UI.Controls;

/// <summary>
/// Grelha subtil para fundo do launcher (estilo ciber).
/// </summary>
public sealed class CyberGridBackground : Control
{
    private const double MinorGridSize = 8;
    /// <summary>
    /// Being a multiple of MinorGridSize, each major line lands on a minor line and is drawn over
    /// it; 80 / 8 gives ten minor cells per major cell.
    /// </summary>
    private const double MajorGridSize = 80;

    private static readonly IBrush BackgroundBrush = new SolidColorBrush(
        Color.FromRgb(5, 9, 6));

    private static readonly IPen MinorGridPen = new Pen(
        new SolidColorBrush(Color.FromArgb(18, 35, 58, 42)),
        1);

    /// <summary>
    /// Its alpha of 46 against the minor pen's 18 keeps major lines more visible.
    /// </summary>
    private static readonly IPen MajorGridPen = new Pen(
        new SolidColorBrush(Color.FromArgb(46, 65, 96, 72)),
        1);

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var width = Bounds.Width;
        var height = Bounds.Height;

        // A zero or negative size draws nothing, not even the fill.
        if (width <= 0 || height <= 0)
            return;

        var bounds = new Rect(0, 0, width, height);

        // Fundo base.
        context.FillRectangle(BackgroundBrush, bounds);

        // Grelha fina.
        DrawGrid(context, width, height, MinorGridSize, MinorGridPen);

        // Grelha mais forte a cada bloco maior.
        DrawGrid(context, width, height, MajorGridSize, MajorGridPen);
    }

    private static void DrawGrid(
        DrawingContext context,
        double width,
        double height,
        double step,
        IPen pen)
    {
        // Lines run from 0 while x <= width, so width 160 and step 80 draw at 0, 80 and 160.
        for (double x = 0; x <= width; x += step)
        {
            context.DrawLine(
                pen,
                new Point(x, 0),
                new Point(x, height));
        }

        // Horizontal lines follow the same rule along the height.
        for (double y = 0; y <= height; y += step)
        {
            context.DrawLine(
                pen,
                new Point(0, y),
                new Point(width, y));
        }
    }
}
