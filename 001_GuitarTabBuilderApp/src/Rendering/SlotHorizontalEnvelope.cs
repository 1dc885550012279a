namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Horizontal footprint of a slot's geometry relative to its <see cref="SlotNoteLayout.CenterX"/>.
/// Beams, stems, and notehead glyphs extend asymmetrically left and right; the layout must reserve the
/// wider reach so adjacent slots' rests (which extend asymmetrically in the other direction) don't
/// overlap the slot's right-side beam.
/// </summary>
public readonly record struct SlotHorizontalEnvelope(double LeftReachInSpaces, double RightReachInSpaces)
{
    /// <summary>Envelope with zero reach in both directions. Used when no slot exists.</summary>
    public static SlotHorizontalEnvelope Empty => new(0, 0);

    /// <summary>Component-wise maximum of two envelopes.</summary>
    public SlotHorizontalEnvelope MaxWith(SlotHorizontalEnvelope other) => new(
        System.Math.Max(LeftReachInSpaces, other.LeftReachInSpaces),
        System.Math.Max(RightReachInSpaces, other.RightReachInSpaces));
}
