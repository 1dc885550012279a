using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Per-note harmonic ornament pass for <see cref="TabRenderer"/>: '&lt;' on the left of
/// a natural harmonic note, '&gt;' on the right, OR a '&lt;N&gt;' annotation for the other
/// harmonic kinds (where N is the touch-fret) with no flanking marks. Lives in App
/// rather than Core because its geometry needs WPF <see cref="FormattedText"/> measurement.
///
/// All marks are rendered in the standard fret-number style (same font, size and weight
/// as a fret number) in the caller's brush.
///
/// X offsets are in DIPs relative to the note's centre column; the caller adds the
/// per-row/per-slot origin X before drawing.
/// </summary>
internal static class TabHarmonicMarkerLayout
{
    /// <summary>
    /// Pair of pre-measured harmonic marker FormattedText instances and their pixel
    /// offsets from the note's centre column:
    /// <list type="bullet">
    /// <item><c>Left</c> — '&lt;' glyph for natural harmonics; null otherwise.</item>
    /// <item><c>Right</c> — '&gt;' for naturals; '&lt;N&gt;' otherwise.</item>
    /// </list>
    /// Pre-measuring lets the renderer compute the per-row left padding so a leftmost
    /// marker doesn't overflow into the row's clip.
    /// </summary>
    public readonly record struct Markers(
        FormattedText? Left,
        double LeftOffsetX,
        FormattedText Right,
        double RightOffsetX)
    {
        /// <summary>Distance from the note's centre column back to the marker's left edge, positive when the marker extends to the left of centre.</summary>
        public double LeftReach => Left is null ? 0 : -LeftOffsetX;

        /// <summary>Distance from the note's centre column out to the marker's right edge, positive when the marker extends to the right of centre.</summary>
        public double RightReach => RightOffsetX + Right.Width;
    }

    /// <summary>
    /// Compute the per-note harmonic marker layout, or null if the note has no harmonic
    /// flag set. <paramref name="tss"/> is the resolved tab-staff size; the markers sit
    /// half the note digit's width plus a small gap away from the digit's centre.
    /// </summary>
    public static Markers? Compute(Note note, double tss, Brush brush, double pixelsPerDip)
    {
        HarmonicType mode = note.Effects.Harmonic;
        // With no harmonic flag there are no markers, and the caller gets null rather than an
        // empty layout.
        if (mode == HarmonicType.None)
            return null;

        double tabFontSize = RenderConstants.FretFontSize;
        // The fret number is measured in the same font, size and SemiBold weight as the drawn
        // digit, so the markers clear its real width. Two-digit frets push them further out.
        double noteWidthDip = TextHelpers.Make(
            note.Fret.ToString(),
            FontResources.TextFont, RenderConstants.FretFontSize,
            brush, pixelsPerDip,
            FontWeights.SemiBold).Width;
        double digitCenterOffset = noteWidthDip * 0.5;
        double gapToRightOfDigit = tss * RenderConstants.HarmonicBracketGapRatio;
        // Half the digit's width plus 15% of the staff size. For example, a 10-DIP-wide fret
        // number with tss 20 gives 5 + 3 = 8 DIPs right of centre.
        double rightMarkerOffset = digitCenterOffset + gapToRightOfDigit;

        // Every kind other than Natural gets only the right-hand '<N>' label, and N is taken from
        // HarmonicTouchFret.
        if (mode != HarmonicType.Natural)
        {
            // '<N>' annotation — render in the standard fret-number style (same font /
            // weight / size as a fret number), in the note's own brush.
            // No Left marker here (the harmonic is just a '<N>' label).
            FormattedText touchFretText = TextHelpers.Make(
                $"<{note.Effects.HarmonicTouchFret}>",
                FontResources.TextFont, tabFontSize,
                brush, pixelsPerDip, FontWeights.SemiBold);
            // Left offset 0 is never read for layout, because LeftReach returns 0 whenever Left is
            // null.
            return new Markers(null, 0, touchFretText, rightMarkerOffset);
        }

        // Natural: '<' on the left, '>' on the right.
        FormattedText leftBracket = TextHelpers.Make("<",
            FontResources.TextFont, tabFontSize, brush, pixelsPerDip, FontWeights.SemiBold);
        FormattedText rightBracket = TextHelpers.Make(">",
            FontResources.TextFont, tabFontSize, brush, pixelsPerDip, FontWeights.SemiBold);
        // The left bracket mirrors the right one: its right edge sits the same distance left of
        // centre as the right marker's left edge sits right of it, so its X is that distance plus
        // its own width, negated. With a 10-DIP digit and tss 20, that is -(5 + 3 + width of '<').
        return new Markers(leftBracket, -(digitCenterOffset + gapToRightOfDigit + leftBracket.Width), rightBracket, rightMarkerOffset);
    }
}
