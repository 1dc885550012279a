/*
 * Immutable value pairing an overlay layer with the bounds and brush to paint.
 */
using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

internal readonly record struct OverlayPaintCommand(
    OverlayLayer Layer,
    Rect Bounds,
    Brush Brush);
