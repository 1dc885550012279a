/*
 * Adapts a WPF DrawingContext to IRenderSurface by forwarding every draw call unchanged, so
 * rendering code can target the interface rather than WPF directly.
 */
using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

public sealed class WpfRenderSurface : IRenderSurface
{
    private readonly DrawingContext _dc;

    /// <summary>
    /// The surface stores the caller's context and neither opens nor closes it.
    /// </summary>
    public WpfRenderSurface(DrawingContext dc) => _dc = dc;

    public void DrawLine(Pen pen, Point point0, Point point1) => _dc.DrawLine(pen, point0, point1);

    public void DrawRectangle(Brush? brush, Pen? pen, Rect rectangle) => _dc.DrawRectangle(brush, pen, rectangle);

    public void DrawEllipse(Brush? brush, Pen? pen, Point center, double radiusX, double radiusY) =>
        _dc.DrawEllipse(brush, pen, center, radiusX, radiusY);

    public void DrawGeometry(Brush? brush, Pen? pen, Geometry geometry) => _dc.DrawGeometry(brush, pen, geometry);

    public void DrawText(FormattedText formattedText, Point origin) => _dc.DrawText(formattedText, origin);

    /// <summary>
    /// Each PushOpacity needs a matching Pop, which removes whatever operation was pushed most
    /// recently onto the context's stack.
    /// </summary>
    public void PushOpacity(double opacity) => _dc.PushOpacity(opacity);
    public void Pop() => _dc.Pop();
}
