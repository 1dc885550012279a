using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

/// <summary>
/// Describes the three-stage pitch curve for an individual note's pre-bend.
///
///   Origin     → the Peak   : bend UP        (from <see cref="OriginQuarter"/> to <see cref="PeakQuarter"/>)
///   Peak       → Destination: bend RELEASE   (from <see cref="PeakQuarter"/>   to <see cref="DestinationQuarter"/>)
///
/// All pitch values are expressed in quarter-steps (1 quarter = ½ semitone = 50 cents).
/// A rise of 2 quarter-steps = 1 fret = 1 semitone on a standard guitar.
///
/// <para>
/// Standard bend (up, hold):     OriginQuarter=0,         PeakQuarter=N, DestinationQuarter=N
/// Bend with release (up-down):  OriginQuarter=0,         PeakQuarter=N, DestinationQuarter=0
/// Pre-bend then release back:   OriginQuarter=N (pre-bend held), PeakQuarter=N, DestinationQuarter=0
/// Adjusted bend (never ends at peak): OriginQuarter=0, PeakQuarter=N, DestinationQuarter=M (M≠N)
/// </para>
/// </summary>
public sealed record BendInfo(
    int OriginQuarter,
    int PeakQuarter,
    int DestinationQuarter,
    int DurationPercent = 100)
{
    /// <summary>Semitones of pitch increase at maximum.</summary>
    public int SemitonesUp => PeakQuarter / MusicConstants.QuarterTonesPerSemitone;

    // ── Factory helpers ───────────────────────────────────────────────────

    /// <summary>Standard bend: base pitch → up N semitones, held at the peak.</summary>
    public static BendInfo Up(int semitonesUp)
    {
        // Two quarter-steps per semitone, so a 2-semitone bend peaks at 4.
        int peak = semitonesUp * MusicConstants.QuarterTonesPerSemitone;  // quarter-steps
        // Destination equals peak, so InferShape on this result returns UpHold. DurationPercent
        // keeps its default of 100.
        return new BendInfo(0, peak, peak);
    }

    /// <summary>
    /// Creates a BendInfo that mirrors the given <see cref="BendShape"/> value.
    /// </summary>
    public static BendInfo FromShape(BendShape shape, int peakQuarter, int durationPercent = 100)
        => shape switch
        {
            BendShape.UpHold         => new BendInfo(0,         peakQuarter, peakQuarter, durationPercent),
            BendShape.UpRelease      => new BendInfo(0,         peakQuarter, 0,           durationPercent),
            BendShape.PreBendRelease => new BendInfo(peakQuarter, peakQuarter, 0,          durationPercent),
            _                        => new BendInfo(0,         peakQuarter, peakQuarter, durationPercent),
        };

    /// <summary>
    /// Infers the closest <see cref="BendShape"/> that matches this curve.
    /// Returns <see cref="BendShape.UpHold"/> as the fallback for unconventional curves.
    /// </summary>
    public BendShape InferShape()
    {
        // Only exact equality is tested, and DurationPercent plays no part in the inferred shape.
        bool originIsZero   = OriginQuarter        == 0;
        bool destIsZero     = DestinationQuarter   == 0;
        bool destIsAtPeak   = DestinationQuarter   == PeakQuarter;

        // Arms are tried in order, so a flat curve (0, 0, 0) matches UpHold before UpRelease.
        // Origin 0, peak 4, destination 2 fits no arm and falls back to UpHold, so passing the
        // result to FromShape would not rebuild that curve.
        return (originIsZero, destIsZero, destIsAtPeak) switch
        {
            (true, _, true)  => BendShape.UpHold,
            (true, true, _)  => BendShape.UpRelease,
            (false, true, _) when OriginQuarter == PeakQuarter => BendShape.PreBendRelease,
            _                => BendShape.UpHold,   // best-effort fallback
        };
    }
}
