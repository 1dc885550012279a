using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Drop-in <see cref="IRenderSurface"/> for callers that need to drive the engraver
/// end-to-end without caring about the actual draw output. Every method is a no-op.
/// </summary>
internal sealed class NullRenderSurface : IRenderSurface
{
	/// <summary>
	/// Single shared instance; the constructor is private, so callers cannot create more.
	/// </summary>
	public static readonly NullRenderSurface Instance = new NullRenderSurface();

	private NullRenderSurface() { }

	public void DrawLine(Pen pen, Point point0, Point point1) { }
	public void DrawRectangle(Brush? brush, Pen? pen, Rect rectangle) { }
	public void DrawEllipse(Brush? brush, Pen? pen, Point center, double radiusX, double radiusY) { }
	public void DrawGeometry(Brush? brush, Pen? pen, Geometry geometry) { }
	public void DrawText(FormattedText formattedText, Point origin) { }
	/// <summary>
	/// Pop is also a no-op, so push and pop calls need not balance against this surface.
	/// </summary>
	public void PushOpacity(double opacity) { }
	public void Pop() { }
}
