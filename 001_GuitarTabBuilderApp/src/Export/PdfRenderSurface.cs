/*
 * Translates drawing calls from the app's rendering layer into a PDFsharp graphics context,
 * converting WPF pens, brushes, rectangles and geometries into their PDFsharp counterparts. Each
 * draw method first tests the shape's vertical extent against the band given at construction and
 * returns early when it falls outside. It then converts the brush and pen, returns when neither
 * converts, and picks the fill-and-stroke, fill-only or stroke-only overload. Text and arbitrary
 * geometry both pass through ToXPath, which flattens WPF geometry into polylines. The only state
 * is the graphics context and the two band bounds, all set once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Drawing;
using XPoint = PdfSharp.Drawing.XPoint;
using GuitarTabBuilder.App.Rendering;

namespace GuitarTabBuilder.App.Export;

/// <summary>
/// An <see cref="IRenderSurface"/> that renders into a PDFsharp <see cref="XGraphics"/>. Points map
/// straight through to the page. Only geometry within the vertical band [bandMin, bandMax] is drawn,
/// which is how a long single-page canvas is split across physical pages.
/// </summary>
internal sealed class PdfRenderSurface : IRenderSurface
{
    /// <summary>
    /// Shared fill for all text; the FormattedText's own foreground brush is never read, so text is
    /// always painted black.
    /// </summary>
    private static readonly XSolidBrush TextBrush = new XSolidBrush(XColors.Black);

    private readonly XGraphics _gfx;
    private readonly double _bandMinY;
    private readonly double _bandMaxY;

    public PdfRenderSurface(XGraphics gfx, double bandMinY, double bandMaxY)
    {
        _gfx = gfx;
        _bandMinY = bandMinY;
        _bandMaxY = bandMaxY;
    }

    /// <summary>
    /// Overlap is strict at both ends. With a band of [0, 800], a line spanning y 790–810 is drawn
    /// (810 &gt; 0 and 790 &lt; 800), while one spanning 800–820 is skipped because 800 is not
    /// below 800.
    /// </summary>
    private bool InBand(double minY, double maxY) => maxY > _bandMinY && minY < _bandMaxY;

    public void DrawLine(Pen pen, Point point0, Point point1)
    {
        if (!InBand(Math.Min(point0.Y, point1.Y), Math.Max(point0.Y, point1.Y)))
        {
            return;
        }

        // Only pens whose brush is a SolidColorBrush convert; a null pen or any other brush type
        // yields null and the line is dropped.
        var p = ToXPen(pen);
        if (p is null)
        {
            return;
        }

        _gfx.DrawLine(p, point0.X, point0.Y, point1.X, point1.Y);
    }

    public void DrawRectangle(Brush? brush, Pen? pen, Rect rectangle)
    {
        if (!InBand(rectangle.Top, rectangle.Bottom))
        {
            return;
        }

        var b = ToXBrush(brush);
        var p = ToXPen(pen);
        // A null or non-solid brush and pen both convert to null, so there is nothing to paint.
        if (b is null && p is null)
        {
            return;
        }

        var r = ToXRect(rectangle);
        if (p is not null && b is not null)
        {
            _gfx.DrawRectangle(p, b, r);
        }
        else if (b is not null)
        {
            _gfx.DrawRectangle(b, r);
        }
        else
        {
            _gfx.DrawRectangle(p!, r);
        }
    }

    public void DrawEllipse(Brush? brush, Pen? pen, Point center, double radiusX, double radiusY)
    {
        if (!InBand(center.Y - radiusY, center.Y + radiusY))
        {
            return;
        }

        var b = ToXBrush(brush);
        var p = ToXPen(pen);
        if (b is null && p is null)
        {
            return;
        }

        // WPF describes the ellipse by centre and radii, but PDFsharp wants its bounding box, so
        // the centre is shifted by the radii and the radii are doubled.
        var r = new XRect(center.X - radiusX, center.Y - radiusY, radiusX * 2, radiusY * 2);
        if (p is not null && b is not null)
        {
            _gfx.DrawEllipse(p, b, r);
        }
        else if (b is not null)
        {
            _gfx.DrawEllipse(b, r);
        }
        else
        {
            _gfx.DrawEllipse(p!, r);
        }
    }

    public void DrawGeometry(Brush? brush, Pen? pen, Geometry geometry)
    {
        // With a pen, the render bounds include the stroke thickness, so a stroked edge that only
        // reaches into the band through its width is still drawn.
        var bounds = pen is not null ? geometry.GetRenderBounds(pen) : geometry.Bounds;
        // Empty bounds skip the band test and continue to conversion; ToXPath then returns null if
        // there are no figures.
        if (!bounds.IsEmpty && !InBand(bounds.Top, bounds.Bottom))
        {
            return;
        }

        var path = ToXPath(geometry);
        if (path is null)
        {
            return;
        }

        var b = ToXBrush(brush);
        var p = ToXPen(pen);
        if (b is null && p is null)
        {
            return;
        }

        if (p is not null && b is not null)
        {
            _gfx.DrawPath(p, b, path);
        }
        else if (b is not null)
        {
            _gfx.DrawPath(b, path);
        }
        else
        {
            _gfx.DrawPath(p!, path);
        }
    }

    public void DrawText(FormattedText formattedText, Point origin)
    {
        // Text becomes outline geometry and is filled as a path, so no font is embedded in the
        // PDF.
        var geometry = formattedText.BuildGeometry(origin);
        var bounds = geometry.Bounds;
        if (!bounds.IsEmpty && !InBand(bounds.Top, bounds.Bottom))
        {
            return;
        }

        var path = ToXPath(geometry);
        if (path is null)
        {
            return;
        }

        _gfx.DrawPath(TextBrush, path);
    }

    // Opacity is ignored; contents draw at full strength.
    public void PushOpacity(double opacity)
    {
    }

    public void Pop()
    {
    }

    private static XRect ToXRect(Rect r) => new XRect(r.X, r.Y, r.Width, r.Height);

    private static XColor ToXColor(Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);

    private static XSolidBrush? ToXBrush(Brush? brush)
    {
        if (brush is not SolidColorBrush solid)
        {
            return null;
        }

        var c = solid.Color;
        // Brush opacity is folded into alpha: a colour alpha of 255 with Opacity 0.5 gives 127.5,
        // which rounds to 128.
        return new XSolidBrush(XColor.FromArgb((byte)Math.Round(c.A * solid.Opacity), c.R, c.G, c.B));
    }

    private static XPen? ToXPen(Pen? pen)
    {
        if (pen?.Brush is not SolidColorBrush solid)
        {
            return null;
        }

        // The cap comes from StartLineCap; Triangle has no PDFsharp match and maps to Square.
        var xPen = new XPen(ToXColor(solid.Color), pen.Thickness)
        {
            LineCap = ToXLineCap(pen.StartLineCap),
            LineJoin = ToXLineJoin(pen.LineJoin)
        };

        var dashes = pen.DashStyle?.Dashes;
        if (dashes is not null && dashes.Count > 0)
        {
            // The WPF dash array is copied as-is into DashPattern.
            xPen.DashPattern = dashes.ToArray();
        }

        return xPen;
    }

    private static XLineCap ToXLineCap(PenLineCap cap) => cap switch
    {
        PenLineCap.Round => XLineCap.Round,
        PenLineCap.Square => XLineCap.Square,
        PenLineCap.Triangle => XLineCap.Square,
        _ => XLineCap.Flat
    };

    private static XLineJoin ToXLineJoin(PenLineJoin join) => join switch
    {
        PenLineJoin.Round => XLineJoin.Round,
        PenLineJoin.Bevel => XLineJoin.Bevel,
        _ => XLineJoin.Miter
    };

    /// <summary>
    /// Converts a WPF geometry (points are already in page space) into an XGraphicsPath by flattening it
    /// into polylines. Beziers and arcs are approximated by their flattened vertices.
    /// </summary>
    private static XGraphicsPath? ToXPath(Geometry geometry)
    {
        var flat = geometry.GetFlattenedPathGeometry();
        if (flat.Figures.Count == 0)
        {
            return null;
        }

        var path = new XGraphicsPath
        {
            FillMode = flat.FillRule == FillRule.Nonzero ? XFillMode.Winding : XFillMode.Alternate
        };

        var any = false;
        foreach (var figure in flat.Figures)
        {
            // Each figure becomes one polyline that begins at its start point; segments other than
            // PolyLineSegment and LineSegment add no points.
            var points = new List<XPoint> { new XPoint(figure.StartPoint.X, figure.StartPoint.Y) };
            foreach (var segment in figure.Segments)
            {
                if (segment is PolyLineSegment poly)
                {
                    foreach (var p in poly.Points)
                    {
                        points.Add(new XPoint(p.X, p.Y));
                    }
                }
                else if (segment is LineSegment line)
                {
                    points.Add(new XPoint(line.Point.X, line.Point.Y));
                }
            }

            // A figure with fewer than two points cannot form a line and is skipped. If every
            // figure is skipped, the method returns null and callers draw nothing.
            if (points.Count < 2)
            {
                continue;
            }

            // Each figure opens its own subpath, so CloseFigure closes only that figure.
            path.StartFigure();
            path.AddLines(points.ToArray());
            if (figure.IsClosed)
            {
                path.CloseFigure();
            }

            any = true;
        }

        return any ? path : null;
    }
}
