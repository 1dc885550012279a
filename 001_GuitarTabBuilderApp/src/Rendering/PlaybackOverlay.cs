using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Lightweight overlay drawn on top of a rendered staff. Two paint channels:
///
/// <list type="bullet">
///   <item><b>Vertical playhead line.</b> A 2 px vertical line at the playing beat position,
///         drawn in <c>RenderConstants.PlayheadLineColor</c>.</item>
///   <item><b>Measure highlight.</b> A rectangle covering the playing measure's row, drawn in
///         <c>RenderConstants.PlayingMeasureHighlightColor</c>.</item>
/// </list>
///
/// <see cref="ClearLine"/> and <see cref="ClearMeasureRect"/> hide each channel without
/// taking the instance out of the visual tree.
/// </summary>
public sealed class PlaybackOverlay : FrameworkElement
{
	/// <summary>
	/// Standard 2 px vertical playhead line that follows the playing beat position.
	/// </summary>
	private bool _lineVisible;
	private double _x;
	private double _top;
	private double _bottom;
	private readonly Pen _linePen;

	/// <summary>Background covering one measure row during playback.</summary>
	private bool _rectVisible;
	private Rect _rect;
	private readonly Brush _rectBrush;

	public PlaybackOverlay()
	{
		// Don't intercept mouse events — the playback overlay is pure decoration.
		IsHitTestVisible = false;

		// Both brushes and the pen are frozen; the overlay never changes them.
		SolidColorBrush lineBrush = new SolidColorBrush(RenderConstants.PlayheadLineColor);
		lineBrush.Freeze();
		// 2.0 is in device-independent units, matching the 2 px line described above.
		_linePen = new Pen(lineBrush, RenderConstants.PlayheadLineThicknessPx);
		_linePen.Freeze();
		_rectBrush = new SolidColorBrush(RenderConstants.PlayingMeasureHighlightColor);
		_rectBrush.Freeze();
	}

	/// <summary>Show the vertical playhead line at the given x-coordinate (in overlay-local pixels),
	/// running between <paramref name="top"/> and <paramref name="bottom"/> — typically the top
	/// of the measure row and the bottom of its TAB row.</summary>
	public void SetLine(double x, double top, double bottom)
	{
		// Exact double comparison; skipping the repaint for an unchanged position keeps repeated
		// calls cheap.
		if (_lineVisible && _x == x && _top == top && _bottom == bottom)
		{
			return;
		}
		_lineVisible = true;
		_x = x;
		_top = top;
		_bottom = bottom;
		InvalidateVisual();
	}

	/// <summary>Hide the vertical playhead line (the rectangle highlight is independent).</summary>
	public void ClearLine()
	{
		if (!_lineVisible)
		{
			return;
		}
		_lineVisible = false;
		InvalidateVisual();
	}

	/// <summary>Show the measure-row highlight rect; no-op when already showing
	/// the same rect (so the parent can call this from a recurring scheduler without
	/// triggering an unnecessary InvalidateVisual each tick).</summary>
	public void SetMeasureRect(double left, double right, double top, double bottom)
	{
		// A right value below left or a bottom below top makes a negative size, which the Rect
		// constructor rejects with an exception.
		Rect next = new Rect(left, top, right - left, bottom - top);
		if (_rectVisible && _rect == next)
		{
			return;
		}
		_rectVisible = true;
		_rect = next;
		InvalidateVisual();
	}

	/// <summary>Hide the measure-row highlight.</summary>
	public void ClearMeasureRect()
	{
		if (!_rectVisible)
		{
			return;
		}
		_rectVisible = false;
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		// Rect is drawn first so the playhead line stays visible on top of the highlight.
		if (_rectVisible)
		{
			dc.DrawRectangle(_rectBrush, null, _rect);
		}

		if (_lineVisible)
		{
			dc.DrawLine(_linePen,
				new Point(_x, _top),
				new Point(_x, _bottom));
		}
	}
}
