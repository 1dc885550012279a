using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Single shared renderer for the slur/legato arc drawn between notes, so
/// the notation and tab renderers use the exact same geometry.
///
/// Caller contract: translate the DrawingContext yourself if you need to
/// position the arc — the helper draws in its caller's local coordinate
/// space. Pass that space's line spacing as the reference so the
/// stroke-width auto-scales with the surrounding staff geometry.
/// </summary>
public static class LegatoArcRenderer
{
    /// <summary>
    /// Build a cubic Bezier between two endpoints, bulging
    /// perpendicular to the chord. Apex offset = chord-length × 0.18,
    /// clamped to [0.7×ref, 2×ref] so short spans don't collapse into a
    /// straight dash and long spans don't swell into a fat lozenge.
    /// Control points sit at 30% / 70% along the chord before the
    /// perpendicular offset. Chords shorter than half the reference
    /// space are not drawn.
    /// </summary>
    /// <param name="dc">Target render surface.</param>
    /// <param name="brush">Stroke color source.</param>
    /// <param name="start">First endpoint.</param>
    /// <param name="end">Second endpoint.</param>
    /// <param name="curveDown">True bulges the arc toward growing y
    /// (downward on screen); false bulges it the other way.</param>
    /// <param name="referenceSpace">This caller's line spacing. Used for
    /// the stroke-width auto-scale + the apex clamps.</param>
    public static void DrawArc(
        IRenderSurface dc,
        Brush brush,
        Point start,
        Point end,
        bool curveDown,
        double referenceSpace)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double chordLen = System.Math.Sqrt(dx * dx + dy * dy);
        // A short chord is skipped. This also keeps chordLen from being 0 in the divisions below
        // whenever referenceSpace is positive.
        if (chordLen < RenderConstants.LegatoArcMinChordLengthInSpaces * referenceSpace) return;

        // Example: chord 20 with ref 8 gives 3.6, clamped up to 5.6.
        double apexOffset = ComputeArcHeight(chordLen, referenceSpace);

        // Unit perpendicular: for chord direction (dx, dy), perpendicular
        // (-dy, dx). curveDown picks the sign of the offset.
        double ux = -dy / chordLen;
        // For a left-to-right chord, uy is positive, so curveDown moves the control points toward
        // larger y.
        double uy = dx / chordLen;
        double sign = curveDown ? 1.0 : -1.0;
        double perpX = ux * apexOffset * sign;
        double perpY = uy * apexOffset * sign;

        // Control points at 30 % / 70 % along the chord, both shifted by
        // the perpendicular offset.
        const double nearT = RenderConstants.LegatoArcControlPointStart, farT = RenderConstants.LegatoArcControlPointEnd;
        Point cp1 = new Point(start.X + dx * nearT + perpX, start.Y + dy * nearT + perpY);
        // Both control points share the same offset. The curve's midpoint therefore sits at three
        // quarters of apexOffset off the chord.
        Point cp2 = new Point(start.X + dx * farT + perpX, start.Y + dy * farT + perpY);

        var geom = new StreamGeometry();
        using (var gc = geom.Open())
        {
            gc.BeginFigure(start, isFilled: true, isClosed: false);
            gc.BezierTo(cp1, cp2, end, isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes the geometry immutable, so it can be handed to the render surface.
        geom.Freeze();

        // Stroke thickness proportional to the host staff's line spacing
        // so the arc reads the same weight on any staff.
        double stroke = RenderConstants.LegatoArcThicknessRatio * referenceSpace;
        var pen = new Pen(brush, stroke);
        // The fill brush is null, so only the stroke is drawn even though the figure is marked
        // filled.
        dc.DrawGeometry(null, pen, geom);
    }

    /// <summary>
    /// Exposed so callers can share the arc height with text collision
    /// probes.
    /// </summary>
    public static double ComputeArcHeight(double chordLen, double referenceSpace)
    {
        double h = chordLen * RenderConstants.LegatoArcHeightRatio;
        double min = RenderConstants.LegatoArcMinHeightInSpaces * referenceSpace;
        double max = RenderConstants.LegatoArcMaxHeightInSpaces * referenceSpace;
        if (h < min) h = min;
        if (h > max) h = max;
        return h;
    }

    /// <summary>
    /// Return the y-coordinate of the arc's apex — the chord midpoint ±
    /// apexOffset on the perpendicular. Used by call sites that need to
    /// know WHERE the arc's vertical extent lives. Returns the chord
    /// midpoint's y for chords too short to be drawn.
    /// </summary>
    public static double ComputeArcApexY(
        Point start,
        Point end,
        bool curveDown,
        double referenceSpace)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double chordLen = System.Math.Sqrt(dx * dx + dy * dy);
        double midY = (start.Y + end.Y) * 0.5;
        // This uses the same length cutoff as DrawArc, so undrawn arcs report no offset.
        if (chordLen < RenderConstants.LegatoArcMinChordLengthInSpaces * referenceSpace) return midY;
        double apexOffset = ComputeArcHeight(chordLen, referenceSpace);
        double sign = curveDown ? 1.0 : -1.0;
        // The apex sits over the chord midpoint, offset along the
        // perpendicular's y component.
        double uy = dx / chordLen * sign;
        return midY + uy * apexOffset;
    }
}
