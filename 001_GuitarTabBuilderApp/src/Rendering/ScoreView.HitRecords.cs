/*
 * Holds layout geometry as nested mutable records inside ScoreView: each SystemHit keeps a list of
 * MeasureHit entries, and each MeasureHit keeps an array of SlotPosition entries, giving a system,
 * measure and slot hierarchy. Two immutable record structs carry the coordinates of a playhead
 * line and of a measure rectangle.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using FormattedText = System.Windows.Media.FormattedText;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
	private sealed class SystemHit
	{
		public int FirstMeasure;

		public int MeasureCount;

		public double StaffTop;

		public double TabTop;

		public double TabBottom;

		public double SystemTop;

		public double SystemBottom;

		public double ExtraStaffTabGapInSpaces;

		public double StemEndDownReserveInSpaces;

		/// <summary>
		/// Starts as an empty list, so measures can be added at once without a null check.
		/// </summary>
		public List<MeasureHit> Measures = new List<MeasureHit>();
	}

	private sealed class MeasureHit
	{
		public int MeasureIndex;

		public double Left;

		public double Right;

		public int SlotCount;

		public double CapacityWholeNotes;

		/// <summary>
		/// Starts as a shared empty array, so reading Slots never yields null before a real array
		/// is assigned.
		/// </summary>
		public SlotPosition[] Slots = System.Array.Empty<SlotPosition>();
	}

	private sealed class SlotPosition
	{
		public double LeftX;

		public double Width;

		public Rational TimePosition;

		public double RightReachInSpaces;
	}

	/// <summary>
	/// Being a record struct gives value equality, so two instances with the same five coordinates
	/// compare equal.
	/// </summary>
	public readonly record struct PlayheadLineGeometry(
		double X,
		double StaffTop,
		double TabBottom,
		double SystemTop,
		double SystemBottom) : System.IEquatable<PlayheadLineGeometry>;

	/// <summary>
	/// Compared by value like PlayheadLineGeometry: instances match when all four edges match.
	/// </summary>
	public readonly record struct MeasureRectGeometry(
		double Left,
		double Right,
		double Top,
		double Bottom) : System.IEquatable<MeasureRectGeometry>;
}
