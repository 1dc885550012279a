namespace GuitarTabBuilder.App.Rendering;

using System.Windows;
using System.Windows.Media;

/// <summary>
/// A protocol for an object that accepts render commands, such as a <see cref="DrawingContext"/>.
/// </summary>
public interface IRenderSurface
{
    /// <summary>
    /// Draws a line.
    /// </summary>
    /// <param name="pen">The pen for drawing the line.</param>
    /// <param name="point0">The start point of the line.</param>
    /// <param name="point1">The end point of the line.</param>
    void DrawLine(Pen pen, Point point0, Point point1);

    /// <summary>
    /// Draws a rectangle.
    /// </summary>
    /// <param name="brush">The brush used to fill the rectangle.</param>
    /// <param name="pen">The pen used to draw the rectangle outline.</param>
    /// <param name="rectangle">The rectangle to draw.</param>
    void DrawRectangle(Brush brush, Pen pen, Rect rectangle);

    /// <summary>
    /// Draws an ellipse.
    /// </summary>
    /// <param name="brush">The brush used to fill the ellipse.</param>
    /// <param name="pen">The pen used to draw the ellipse outline.</param>
    /// <param name="center">The center point of the ellipse.</param>
    /// <param name="radiusX">The horizontal radius of the ellipse.</param>
    /// <param name="radiusY">The vertical radius of the ellipse.</param>
    void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY);

    /// <summary>
    /// Draws a geometry.
    /// </summary>
    /// <param name="brush">The brush used to fill the geometry.</param>
    /// <param name="pen">The pen used to draw the geometry outline.</param>
    /// <param name="geometry">The geometry to draw.</param>
    void DrawGeometry(Brush brush, Pen pen, Geometry geometry);

    /// <summary>
    /// Draws formatted text.
    /// </summary>
    /// <param name="formattedText">The formatted text to draw.</param>
    /// <param name="origin">The origin point where drawing starts.</param>
    void DrawText(FormattedText formattedText, Point origin);

    /// <summary>
    /// Pushes an opacity override onto the surface.
    /// </summary>
    /// <param name="opacity">The opacity value to push.</param>
    void PushOpacity(double opacity);

    /// <summary>
    /// Restores the previous state after a prior state push.
    /// </summary>
    void Pop();
}
