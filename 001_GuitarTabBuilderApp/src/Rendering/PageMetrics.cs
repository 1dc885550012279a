using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Geometry constants for the A4 portrait page layout. All lengths are expressed in device
/// pixels at the conventional 96 DPI screen scale.
///
/// Anything tagged <c>Standard</c> describes the canonical five-line / four-space staff. The
/// tunable knobs (<see cref="StaffSpace"/>, <see cref="TabToStaffSpaceRatio"/>,
/// <see cref="StaffToTabGapInStaffSpaces"/>, <see cref="MeasuresPerSystem"/>,
/// <see cref="TargetSystemsPerPage"/>, the page margins) live as statics — defaults reproduce
/// the original constant layout. <see cref="ApplyStylesheet"/> overwrites them from a
/// project's <see cref="Stylesheet"/>.
/// </summary>
public static class PageMetrics
{
	/// <summary>
	/// 96 px per inch over 25.4 mm per inch: 1 mm is about 3.78 px, so the 210 mm page width is
	/// about 793.7 px.
	/// </summary>
	public const double MmToPx = 96.0 / 25.4;

	public static double Mm(double mm)
	{
		return mm * MmToPx;
	}

	// --- A4 portrait, 210 × 297 mm ----------------------------------------------------
	public const double PageWidthMm = 210.0;
	public const double PageHeightMm = 297.0;

	/// <summary>
	/// Fixed A4 size; ApplyStylesheet changes margins and staff sizes but never the page itself.
	/// </summary>
	public static readonly double PageWidth = PageWidthMm * MmToPx;
	public static readonly double PageHeight = PageHeightMm * MmToPx;

	public const double HeaderToSystemSafetyMm = 3.0;

	public static double MarginLeft { get; private set; } = 5.0 * MmToPx;
	public static double MarginRight { get; private set; } = 5.0 * MmToPx;
	public static double MarginTop { get; private set; } = 14.0 * MmToPx;
	public static double MarginBottom { get; private set; } = 14.0 * MmToPx;

	/// <summary>
	/// With the default 5 mm margins, content width is 200 mm, about 755.9 px.
	/// </summary>
	public static double ContentWidth => PageWidth - MarginLeft - MarginRight;
	public static double ContentHeight => PageHeight - MarginTop - MarginBottom;

	// --- Staff geometry ---------------------------------------------------------------

	public const int StandardStaffLineCount = 5;
	public const int StandardStaffSpaceCount = 4;

	public const int TabLineCount = 6;
	public const int TabSpaceCount = 5;

	/// <summary>
	/// Distance between two notation staff lines. The rendered height of a notation staff is
	/// <see cref="StaffHeight"/> (4 × StaffSpace), set from <see cref="Stylesheet.StaffSpaceMm"/>.
	/// </summary>
	public static double StaffSpace { get; set; } = 2.0 * MmToPx;

	/// <summary>TAB line spacing relative to the notation staff space.</summary>
	public static double TabToStaffSpaceRatio { get; private set; } = 1.25;

	public static double TabSpace => StaffSpace * TabToStaffSpaceRatio;

	public static double StaffHeight => StandardStaffSpaceCount * StaffSpace;
	/// <summary>
	/// Heights use space counts, not line counts: 4 spaces for 5 staff lines, 5 spaces for 6 TAB
	/// lines.
	/// </summary>
	public static double TabHeight => TabSpaceCount * TabSpace;

	// --- System layout ------------------------------------------------------------------

	public static double StaffToTabGapInStaffSpaces { get; private set; } = 6.0;
	public static double StaffToTabGap => StaffSpace * StaffToTabGapInStaffSpaces;

	/// <summary>
	/// Minimum gap between stacked systems on a page, in staff spaces.
	/// </summary>
	public const double MinSystemGapInSpaces = 2.0;
	public static double MinSystemGap => StaffSpace * MinSystemGapInSpaces;

	/// <summary>
	/// Defaults: 8 + 12 + 12.5 = 32.5 mm, because the 2 mm staff space gives a TAB space of 2.5 mm
	/// and a 12 mm staff-to-TAB gap.
	/// </summary>
	public static double SystemHeight => StaffHeight + StaffToTabGap + TabHeight;

	public static int MeasuresPerSystem { get; private set; } = 4;

	/// <summary>
	/// Layout target: how many systems the auto-layout tries to fit on one page.
	/// </summary>
	public static int TargetSystemsPerPage { get; private set; } = 4;

	// --- Pen weights --------------------------------------------------------------------

	public const double StaffLineThicknessRatio = 0.09;
	/// <summary>
	/// Pen weights scale with StaffSpace, so changing it thickens or thins every line together.
	/// </summary>
	public static double StaffLineThickness => StaffSpace * StaffLineThicknessRatio;

	public const double BarLineThicknessRatio = 0.12;
	public static double BarLineThickness => StaffSpace * BarLineThicknessRatio;

	public const double FinalBarLineThickThicknessRatio = 0.5;
	public static double FinalBarLineThickThickness => StaffSpace * FinalBarLineThickThicknessRatio;

	public const double FinalBarLineSeparationRatio = 0.4;
	public static double FinalBarLineSeparation => StaffSpace * FinalBarLineSeparationRatio;

	public const double StemThicknessRatio = 0.09;
	public static double StemThickness => StaffSpace * StemThicknessRatio;

	/// <summary>
	/// Pull every layout knob into the static state, derived from the project's
	/// <see cref="Stylesheet"/>.
	/// </summary>
	public static void ApplyStylesheet(Stylesheet style)
	{
		// State is static and global: every page drawn after this call uses these values until the
		// next call.
		MarginLeft = Mm(style.PageMarginLeftMm);
		MarginRight = Mm(style.PageMarginRightMm);
		MarginTop = Mm(style.PageMarginTopMm);
		MarginBottom = Mm(style.PageMarginBottomMm);

		// Properties derived from StaffSpace are computed on read, so they follow this update with
		// no extra step.
		StaffSpace = Mm(style.StaffSpaceMm);
		TabToStaffSpaceRatio = style.TabToStaffSpaceRatio;
		StaffToTabGapInStaffSpaces = style.StaffToTabGapInStaffSpaces;

		MeasuresPerSystem = style.MeasuresPerSystem;
		TargetSystemsPerPage = style.SystemsPerPage;
	}
}
